/*
 * Declares the Journal columns and ties each journal to a template. Journals are deleted when
 * their template is deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Configuration
{
    public class JournalConfiguration : IEntityTypeConfiguration<Domain.Entities.Journal>
    {
        public void Configure(EntityTypeBuilder<Domain.Entities.Journal> builder)
        {
            builder.Property(p => p.PartNumber);
            builder.Property(p => p.StartDate);
            builder.Property(p => p.EndDate);
            builder.Property(p => p.IsArchive);
            // Only the file name hash is made non-nullable; the other properties are mapped by
            // convention with no extra rules.
            builder.Property(p => p.DbFileNameHash).IsRequired();
            builder.Property(p => p.ScanFileName);
            builder.Property(p => p.Subtype);

            builder
                .HasOne(p => p.Template)
                .WithMany()
                .HasForeignKey(p => p.TemplateId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
