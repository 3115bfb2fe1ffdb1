using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class JournalUserSetting : BaseEntity
    {
        public Guid UserId { get; set; }

        public Guid SectionId { get; set; }

        public Guid JournalId { get; set; }

        public virtual Journal Journal { get; set; }

        public int PageSize { get; set; }
    }
}
