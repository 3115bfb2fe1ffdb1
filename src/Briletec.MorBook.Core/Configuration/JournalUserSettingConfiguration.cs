/*
 * Links each journal user setting to its journal through JournalId, reachable from
 * Journal.JournalUserSettings. Deleting a journal cascades to its settings.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class JournalUserSettingConfiguration : IEntityTypeConfiguration<JournalUserSetting>
    {
        public void Configure(EntityTypeBuilder<JournalUserSetting> builder)
        {
            builder.HasOne(m => m.Journal)
                .WithMany(p => p.JournalUserSettings)
                .HasForeignKey(pt => pt.JournalId)
                .OnDelete(DeleteBehavior.Cascade);
		}
	}
}
