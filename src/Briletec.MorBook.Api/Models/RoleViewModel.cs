/*
 * Role form data checked by data annotations: the name is required and capped at 100 characters,
 * and the description is optional up to 255.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briletec.MorBook.Api.Models
{
    public class RoleViewModel : BaseViewModel
    {
        [Required(ErrorMessage = "Поле 'Роль' обязательное для заполнения!")]
        [StringLength(100, ErrorMessage = "Поле 'Роль' должно быть не более 100 символов!")]
        public string Name { get; set; }
        /// <summary>
        /// A null or empty description passes, since StringLength checks only the length of a value
        /// that is present.
        /// </summary>
        [StringLength(255, ErrorMessage = "Поле 'Описание' должно быть не более 255 символов!")]
        public string Description { get; set; }

        /// <summary>
        /// Администратор
        /// </summary>
        public bool IsAdmin { get; set; }
        /// <summary>
        /// Функции
        /// </summary>
        public List<FunctionViewModel> Functions { get; set; } = new List<FunctionViewModel>();
    }
}
