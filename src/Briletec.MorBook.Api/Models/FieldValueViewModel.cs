using System;
using System.Collections.Generic;
using Briletec.MorBook.Api.Extensions;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Api.Models
{
    public class FieldValueViewModel : BaseViewModel
    {
        /// <summary>
        /// Поле
        /// </summary>
        public Guid FieldId { get; set; }

        public string Name { get; set; }

        public PropertyType Type { get; set; }

        public int Length { get; set; }

        public PartType PartType { get; set; }

        /// <summary>
        /// Номер строки табличной части
        /// </summary>
        public int Row { get; set; }

        public string Value { get; set; }

        public string DigitalSignature { get; set; }

        /// <summary>
        /// ФИО подписавшего
        /// </summary>
        public string FullName { get; set; }

        public string FullNameShorten => FullName.ToShortFullName();

        /// <summary>
        /// Подпись верна
        /// </summary>
        public bool IsSignAccess { get; set; }

        public bool IsMarkAsError { get; set; }

        public string ErrorReasonRow { get; set; }

        /// <summary>
        /// Значение задано в шаблоне и не редактируется
        /// </summary>
        public bool IsLocked { get; set; }

        /// <summary>
        /// Значение выбирается из справочника
        /// </summary>
        public bool IsSelectable { get; set; }

        public Guid ReferenceId { get; set; }

        public List<ReferenceData> SelectList { get; set; }
    }
}
