using System;

namespace Briletec.MorBook.Domain.DTOS
{
    public class BaseDto
    {
        public Guid Id { get; set; }
    }
}
