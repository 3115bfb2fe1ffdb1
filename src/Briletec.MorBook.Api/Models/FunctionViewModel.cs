using System;

namespace Briletec.MorBook.Api.Models
{
    public class FunctionViewModel : BaseViewModel
    {
        /// <summary>
        /// Код
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// Описание
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Группа
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Родительская функция
        /// </summary>
        public Guid? FunctionId { get; set; }

        public FunctionViewModel RootFunction { get; set; }
    }
}
