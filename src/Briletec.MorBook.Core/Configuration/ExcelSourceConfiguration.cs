/*
 * Sets the maximum column lengths for an Excel source's name and file name. CommonContext applies
 * this class when it builds its model.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class ExcelSourceConfiguration : IEntityTypeConfiguration<ExcelSource>
    {
        public void Configure(EntityTypeBuilder<ExcelSource> builder)
        {
            builder
                .Property(p => p.Name)
                .HasMaxLength(100);

            builder
                .Property(p => p.FileName)
                .HasMaxLength(255);
        }
    }
}
