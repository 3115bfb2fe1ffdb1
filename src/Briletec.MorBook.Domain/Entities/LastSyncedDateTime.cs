using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class LastSyncedDateTime : BaseEntity
    {
        public DateTime? DateTime { get; set; }
    }
}
