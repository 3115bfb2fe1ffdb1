using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    /// <summary>
    /// Конфигурация связи роли и функции (таблица RoleFunctions)
    /// </summary>
    public class RoleFunctionConfiguration : IEntityTypeConfiguration<RoleFunction>
    {
        public void Configure(EntityTypeBuilder<RoleFunction> builder)
        {
            builder.ToTable("RoleFunctions");

            builder.HasKey(k => new { k.RoleId, k.FunctionId });

            builder
                .HasOne(m => m.Role)
                .WithMany(p => p.RoleFunctions)
                .HasForeignKey(pt => pt.RoleId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
