using Briletec.MorBook.Api.Extensions;
using Briletec.MorBook.Domain.Enums;

namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// Пользовательское свойство Word-документа (поле шаблона)
    /// </summary>
    public class CustomDocumentPropertyViewModel
    {
        public string Name { get; set; }

        public PropertyType Type { get; set; }

        public object Value { get; set; }

        public int Length { get; set; }

        public string DigitalSignature { get; set; }

        /// <summary>
        /// ФИО подписавшего
        /// </summary>
        public string FullName { get; set; }

        public string FullNameShorten => FullName.ToShortFullName();
    }
}
