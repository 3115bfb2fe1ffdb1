/*
 * Configures the link between licenses and templates, keyed by the license id and template id
 * pair.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class LicenseTemplateConfiguration : IEntityTypeConfiguration<LicenseTemplate>
    {
        public void Configure(EntityTypeBuilder<LicenseTemplate> builder)
        {
            builder.HasKey(k => new { k.LicenseId, k.TemplateId });

            // Only the license side is mapped here; removing a license deletes its template links.
            builder
                .HasOne(m => m.License)
                .WithMany(p => p.LicenseTemplates)
                .HasForeignKey(pt => pt.LicenseId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
