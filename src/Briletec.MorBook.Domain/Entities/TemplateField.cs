using Briletec.MorBook.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class TemplateField : BaseEntity
    {
        public string Name { get; set; }

        public PropertyType Type { get; set; }

        public int Length { get; set; }

        public PartType PartType { get; set; }

        public int Number { get; set; }

        public Guid TemplateSectionId { get; set; }

        public virtual TemplateSection TemplateSection { get; set; }

        public virtual ICollection<FieldReference> FieldReferences { get; set; } = new List<FieldReference>();
    }
}
