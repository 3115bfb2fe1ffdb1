using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class JournalSync
    {
        public Guid JournalId { get; set; }

        public DateTime? LastSyncedDateTime { get; set; }
    }
}
