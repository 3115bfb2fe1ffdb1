using System.Collections.Generic;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Domain.Entities.JournalEntities
{
    public class Section : BaseEntity
    {
        public string Name { get; set; }

        public bool IsNumberedAndLaced { get; set; }

        public int NumberOfPages { get; set; }

        public int TablePartMaxRows { get; set; }

        public int PageSize { get; set; }

        public int Number { get; set; }

        public virtual ICollection<Field> Fields { get; set; } = new List<Field>();
    }
}
