using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class UserJournal
    {
        public Guid UserId { get; set; }

        public Guid JournalId { get; set; }

        public virtual User User { get; set; }

        public virtual Journal Journal { get; set; }
    }
}
