using System;
using System.ComponentModel.DataAnnotations.Schema;
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Domain.Entities.JournalEntities
{
    public class FieldValue : SyncableEntity
    {
        public int Row { get; set; }

        public string Value { get; set; }

        public string LastValue => Field.Type == PropertyType.DateTime
                                   && !string.IsNullOrEmpty(Value)
                                   && DateTime.TryParse(Value, out var lastDateTime)
            ? lastDateTime.ToString("yyyy-MM-dd")
            : Value;

        public string DigitalSignature { get; set; }

        public string FullName { get; set; }

        public bool IsMarkAsError { get; set; }

        public string ErrorReasonRow { get; set; }

        public Guid? UniqRowId { get; set; }

        public Guid FieldId { get; set; }

        public virtual Field Field { get; set; }

        [NotMapped]
        public PartType PartType { get; set; }
    }
}
