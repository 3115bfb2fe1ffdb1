using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    /// <summary>
    /// Конфигурация связи пользователя и журнала (таблица UserJournal)
    /// </summary>
    public class UserJournalConfiguration : IEntityTypeConfiguration<UserJournal>
    {
        public void Configure(EntityTypeBuilder<UserJournal> builder)
        {
            builder.ToTable("UserJournal");

            builder.HasKey(k => new { k.UserId, k.JournalId });

            builder
                .HasOne(m => m.User)
                .WithMany(p => p.UserJournals)
                .HasForeignKey(pt => pt.UserId)
                .OnDelete(DeleteBehavior.Cascade);

            builder
                .HasOne(m => m.Journal)
                .WithMany(p => p.UserJournals)
                .HasForeignKey(pt => pt.JournalId)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
