using Briletec.MorBook.Domain.Entities.JournalEntities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration.Journal
{
    /// <summary>
    /// Конфигурация поля журнала (таблица Fields)
    /// </summary>
    public class FieldConfiguration : IEntityTypeConfiguration<Field>
    {
        public void Configure(EntityTypeBuilder<Field> builder)
        {
            builder.ToTable("Fields");

            builder
                .HasOne(m => m.Section)
                .WithMany(p => p.Fields)
                .HasForeignKey(pt => pt.SectionId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
