using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    /// <summary>
    /// Конфигурация поля шаблона (таблица TemplateField)
    /// </summary>
    public class TemplateFieldConfiguration : IEntityTypeConfiguration<TemplateField>
    {
        public void Configure(EntityTypeBuilder<TemplateField> builder)
        {
            builder.ToTable("TemplateField");

            builder
                .HasOne(m => m.TemplateSection)
                .WithMany(p => p.TemplateFields)
                .HasForeignKey(pt => pt.TemplateSectionId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
