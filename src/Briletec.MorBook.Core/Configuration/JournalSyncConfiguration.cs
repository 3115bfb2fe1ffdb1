/*
 * Uses JournalId as the primary key of JournalSync, so at most one sync record can exist per
 * journal id.
 */
using Briletec.MorBook.Domain.Entities;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briletec.MorBook.Core.Configuration
{
    public class JournalSyncConfiguration : IEntityTypeConfiguration<JournalSync>
    {
        public void Configure(EntityTypeBuilder<JournalSync> builder)
        {
			builder
				.HasKey(t => t.JournalId);

			builder
                .Property(p => p.LastSyncedDateTime);
        }
    }
}
