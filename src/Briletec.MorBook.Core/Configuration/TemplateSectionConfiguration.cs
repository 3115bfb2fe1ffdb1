using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    /// <summary>
    /// Конфигурация раздела шаблона (таблица TemplateSection)
    /// </summary>
    public class TemplateSectionConfiguration : IEntityTypeConfiguration<TemplateSection>
    {
        public void Configure(EntityTypeBuilder<TemplateSection> builder)
        {
            builder.ToTable("TemplateSection");

            builder
                .HasOne(m => m.Template)
                .WithMany(p => p.TemplateSections)
                .HasForeignKey(pt => pt.TemplateId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
