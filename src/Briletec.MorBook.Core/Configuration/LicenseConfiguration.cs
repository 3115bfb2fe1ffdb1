/*
 * Maps the License name, upload date and public key by convention, with no length limits or
 * required flags. Nullability therefore follows the property types.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class LicenseConfiguration : IEntityTypeConfiguration<License>
    {
        public void Configure(EntityTypeBuilder<License> builder)
        {
            builder
                .Property(p => p.Name);

            builder
                .Property(p => p.UploadDate);

            builder
                .Property(p => p.PublicKey);
        }
    }
}
