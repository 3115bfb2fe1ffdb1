using System;

namespace Briletec.MorBook.Api.Models
{
    public class BaseViewModel
    {
        public Guid? Id { get; set; }

        /// <summary>
        /// Новая запись (ещё не сохранена)
        /// </summary>
        public bool IsNew => !Id.HasValue;

        /// <summary>
        /// Можно удалить
        /// </summary>
        public bool CanDelete { get; set; }
    }
}
