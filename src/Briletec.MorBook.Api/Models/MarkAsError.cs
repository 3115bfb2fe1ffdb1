using System;

namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// Points to one row to be marked as erroneous in a journal section. UniqRowId is needed for
    /// table fields, and Row gives the header row number.
    /// </summary>
    public class MarkAsError
    {
        /// <summary>
        /// Журнал
        /// </summary>
        public Guid JournalId { get; set; }

        /// <summary>
        /// Раздел
        /// </summary>
        public Guid SectionId { get; set; }

        /// <summary>
        /// Id строки. Обязательно для полей таблиц
        /// </summary>
        public Guid? UniqRowId { get; set; }

        /// <summary>
        /// Номер строки заголовка
        /// </summary>
        public int Row { get; set; }

        /// <summary>
        /// Причина ошибки 
        /// </summary>
        public string ErrorReasonRow { get; set; }
    }
}
