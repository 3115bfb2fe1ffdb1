/*
 * Template form data: validation requires the name, and the landscape orientation and IsSpread
 * flags default to false.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;
using System.ComponentModel.DataAnnotations;

namespace Briletec.MorBook.Api.Models
{
    public class TemplateViewModel : BaseViewModel
    {
        [Required(ErrorMessage = "Поле 'Название' обязательное для заполнения!")]
        public string Name { get; set; }

        /// <summary>
        /// Ландшафтная ориентация
        /// </summary>
        public bool IsLandscapeOrientation { get; set; }

        /// <summary>
        /// Журнал подготовки выдачи исходных материалов
        /// </summary>
        public bool IsSpread { get; set; }

    }
}
