/*
 * Sets column lengths for Reference fields and links each reference to its template without any
 * cascade on delete.
 */
using System;

using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Core.Configuration
{
    public class ReferenceConfiguration : IEntityTypeConfiguration<Reference>
    {
        public void Configure(EntityTypeBuilder<Reference> builder)
        {
            builder
                .Property(p => p.Name)
                .HasMaxLength(100);

            builder
                .Property(p => p.Type);

            builder
                .Property(p => p.Expression)
                .HasMaxLength(255);

            builder
                .Property(p => p.TableName)
                .HasMaxLength(100);

            // AdditionalParameters and Description are the only columns explicitly made optional.
            // The other columns keep the nullability their types give them.
            builder
                .Property(p => p.AdditionalParameters)
                .HasMaxLength(255)
                .IsRequired(false);

            builder
                .Property(p => p.Description)
                .HasMaxLength(255)
                .IsRequired(false);

            // With NoAction, deleting a template that still has references is left to the database
            // constraint instead of removing the references. Those references have to be deleted
            // or reassigned first.
            builder
                .HasOne(m => m.Template)
                .WithMany(p => p.References)
                .HasForeignKey(pt => pt.TemplateId)
                .OnDelete(DeleteBehavior.NoAction);
        }
    }
}
