using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    /// <summary>
    /// Конфигурация настройки (таблица Settings)
    /// </summary>
    public class SettingConfiguration : IEntityTypeConfiguration<Setting>
    {
        public void Configure(EntityTypeBuilder<Setting> builder)
        {
            builder.ToTable("Settings");

            builder.Property(p => p.Code)
                .HasMaxLength(255)
                .IsRequired();

            builder.Property(p => p.Description)
                .HasMaxLength(255);
        }
    }
}
