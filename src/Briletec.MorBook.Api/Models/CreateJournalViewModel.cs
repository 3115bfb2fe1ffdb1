using System;

namespace Briletec.MorBook.Api.Models
{
    public class CreateJournalViewModel
    {
        /// <summary>
        /// Шаблон
        /// </summary>
        public Guid TemplateId { get; set; }

        /// <summary>
        /// Подтип
        /// </summary>
        public string Subtype { get; set; } = "";

        /// <summary>
        /// Создать подтип существующего журнала
        /// </summary>
        public bool IsSubtype { get; set; }
    }
}
