using System;
using System.Collections.Generic;
using System.Linq;
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Domain.Entities.JournalEntities
{
    public class Field : BaseEntity
    {
        public string Name { get; set; }

        public PropertyType Type { get; set; }

        public int Length { get; set; }

        public PartType PartType { get; set; }

        public int Number { get; set; }

        public Guid SectionId { get; set; }

        public string Value { get; set; }

        public virtual Section Section { get; set; }

        public object LastValue => Type == PropertyType.DateTime
                                   && Values.Any()
                                   && !string.IsNullOrEmpty(Values.LastOrDefault().Value) 
                                   && DateTime.TryParse(Values.LastOrDefault().Value, out var lastDateTime)
            ? lastDateTime.ToString("yyyy-MM-dd")
            : Values.Any() ? Values.Last().Value : string.Empty;

        public virtual ICollection<FieldValue> Values { get; set; } = new List<FieldValue>();
    }
}
