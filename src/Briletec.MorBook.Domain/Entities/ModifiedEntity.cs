using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class ModifiedEntity : BaseEntity
    {
        public DateTime? LastModifiedDate { get; set; }
    }
}
