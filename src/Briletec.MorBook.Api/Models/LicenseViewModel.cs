using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// TemplateIds starts as an empty list, so a license that was never filled lists no templates
    /// instead of null.
    /// </summary>
    public class LicenseViewModel : BaseViewModel
    {
        /// <summary>
        /// Описание
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Срок истечения
        /// </summary>
        public DateTime Expiration { get; set; }
        /// <summary>
        /// Бессрочный
        /// </summary>
        public bool IsDateInfinite { get; set; }
        /// <summary>
        /// Лицензионные шаблоны
        /// </summary>
        public IEnumerable<Guid> TemplateIds { get; set; } = new List<Guid>();
    }
}
