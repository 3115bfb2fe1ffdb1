/*
 * Configures Function column lengths, a link from a function to its root function, and the
 * function's role links. The role links are deleted together with the function.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class FunctionConfiguration : IEntityTypeConfiguration<Function>
    {
        public void Configure(EntityTypeBuilder<Function> builder)
        {
            builder.Property(p => p.Description)
                .HasMaxLength(255);

            builder.Property(p => p.Code)
                .HasMaxLength(255);

            builder.Property(p => p.Group)
                .HasMaxLength(255);

            // Self-reference through FunctionId with no inverse collection. No delete behavior is
            // set here, so the convention for this key applies.
            builder.HasOne(t => t.RootFunction)
                .WithMany()
                .HasForeignKey(t => t.FunctionId);

            builder
                .HasMany(m => m.RoleFunctions)
                .WithOne(p => p.Function)
                .HasForeignKey(pt => pt.FunctionId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
