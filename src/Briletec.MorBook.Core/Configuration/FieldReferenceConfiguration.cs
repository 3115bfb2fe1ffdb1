/*
 * Maps FieldReference as the link between a template field and a reference. Deleting either end
 * removes its link rows by cascade.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class FieldReferenceConfiguration : IEntityTypeConfiguration<FieldReference>
    {
        public void Configure(EntityTypeBuilder<FieldReference> builder)
        {
            // The composite key allows each field–reference pair to be stored only once, so
            // inserting a duplicate pair fails on the key.
            builder.HasKey(k => new { k.TemplateFieldId, k.ReferenceId });

            builder
                .HasOne(m => m.Reference)
                .WithMany(p => p.FieldReferences)
                .HasForeignKey(pt => pt.ReferenceId)
                .OnDelete(DeleteBehavior.Cascade);

            builder
                .HasOne(m => m.TemplateField)
                .WithMany(p => p.FieldReferences)
                .HasForeignKey(pt => pt.TemplateFieldId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
