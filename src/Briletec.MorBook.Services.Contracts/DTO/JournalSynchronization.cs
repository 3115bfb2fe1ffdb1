/*
 * Result type of IJournalService.Synchronize, with sync status, whether closing is allowed, last
 * sync time and central database access.
 */
using System;
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Services.Contracts.DTO
{
    public class JournalSynchronization
    {
        public Guid ClosedJournalGuid { get; set; }
        public SynchronizationStatus SynchronizationStatus { get; set; }
        public bool CanClose { get; set; }
        public DateTime? LastSyncedDateTime { get; set; }
        public bool IsCentralJournalDatabaseAccessable { get; set; }
    }
}
