using System;

namespace Briletec.MorBook.Domain.Entities
{
    public class SavedFieldData
    {
        public Guid FieldId { get; set; }

        public string DbFileNameHash { get; set; }

        public Guid TemplateId { get; set; }
    }
}
