using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class FieldReference
    {
        public Guid TemplateFieldId { get; set; }

        public virtual TemplateField TemplateField { get; set; }

        public Guid ReferenceId { get; set; }

        public virtual Reference Reference { get; set; }

        public string Expression { get; set; }
        public string JournalExpression => Expression.Replace("+", "||");
    }
}
