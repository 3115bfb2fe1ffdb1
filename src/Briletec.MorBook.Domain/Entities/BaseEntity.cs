using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class BaseEntity
    {
        public Guid Id { get; set; }
    }
}
