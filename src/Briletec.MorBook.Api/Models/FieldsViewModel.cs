/*
 * Carries one field's reference settings: the field and section ids, the reference id, source and
 * type, and an expression. IsExistReference starts as true.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using System;


namespace Briletec.MorBook.Api.Models
{
    public class FieldsViewModel: BaseViewModel
    {        
        public string Expression { get; set; }
        public bool IsExistReference { get; set; } = true;
        public Guid ReferenceId { get; set; }
        public Guid FieldId { get; set; }
        public Guid SectionId { get; set; }
        public ReferenceType Type { get; set; }
        public string ReferenceSourceId { get; set; }
    }
}
