using Briletec.MorBook.Domain.Enums;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class Reference : BaseEntity
    {
        public string Name { get; set; }

        public Guid TemplateId { get; set; }

        public virtual Template Template { get; set; }

        public ReferenceType Type { get; set; }

        public string SourceId { get; set; }

        public string TableName { get; set; }

        public string Description { get; set; }

        public string AdditionalParameters { get; set; }

        public string Expression { get; set; }
        public string JournalExpression => Expression.Replace("+", "||");

        public virtual ICollection<FieldReference> FieldReferences { get; set; } = new List<FieldReference>();
    }
}
