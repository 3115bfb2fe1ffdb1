using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class TemplateSection : BaseEntity
    {
        public string Name { get; set; }

        public int NumberOfPages { get; set; }

        public int TablePartMaxRows { get; set; }

        public int Number { get; set; }

        public Guid TemplateId { get; set; }

        public virtual Template Template { get; set; }

        public virtual ICollection<TemplateField> TemplateFields { get; set; } = new List<TemplateField>();
    }
}
