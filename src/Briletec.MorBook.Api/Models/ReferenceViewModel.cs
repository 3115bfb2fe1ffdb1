using Briletec.MorBook.Domain.Enums;
using System;

namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// A template's data reference. Type names the kind of source, SourceId and TableName say where
    /// the data was formed, and Expression is stored as text.
    /// </summary>
    public class ReferenceViewModel : BaseViewModel
    {
        public string Name { get; set; }
        public Guid TemplateId { get; set; }
        /// <summary>
        /// База SQL
        /// </summary>
        public string SourceId { get; set; }

        /// <summary>
        /// Наименование таблицы, где формировались данные 
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// Тип источника данных
        /// </summary>
        public ReferenceType Type { get; set; }
        /// <summary>
        /// Выражение
        /// </summary>
        public string Expression { get; set; }
    }
}
