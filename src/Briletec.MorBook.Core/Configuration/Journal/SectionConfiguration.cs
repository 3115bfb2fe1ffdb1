using Briletec.MorBook.Domain.Entities.JournalEntities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration.Journal
{
    /// <summary>
    /// Конфигурация раздела журнала (таблица Sections)
    /// </summary>
    public class SectionConfiguration : IEntityTypeConfiguration<Section>
    {
        public void Configure(EntityTypeBuilder<Section> builder)
        {
            builder.ToTable("Sections");

            builder.HasKey(k => k.Id);
        }
    }
}
