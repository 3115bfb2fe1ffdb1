using System;

namespace Briletec.MorBook.Domain.Entities.JournalEntities
{
    public class SyncableEntity : BaseEntity
    {
        public DateTime CreatedAt { get; set; }

        public DateTime ChangedAt { get; set; }

        public DateTime? SyncedAt { get; set; }

        public bool IsSynced { get; set; }
    }
}
