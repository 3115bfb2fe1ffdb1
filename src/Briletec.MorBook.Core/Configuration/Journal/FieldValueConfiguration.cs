using Briletec.MorBook.Domain.Entities.JournalEntities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration.Journal
{
    /// <summary>
    /// Конфигурация значения поля журнала (таблица FieldValues)
    /// </summary>
    public class FieldValueConfiguration : IEntityTypeConfiguration<FieldValue>
    {
        public void Configure(EntityTypeBuilder<FieldValue> builder)
        {
            builder.ToTable("FieldValues");

            builder
                .HasOne(m => m.Field)
                .WithMany(p => p.Values)
                .HasForeignKey(pt => pt.FieldId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
