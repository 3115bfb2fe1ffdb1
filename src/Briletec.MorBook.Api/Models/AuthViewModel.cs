using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Api.Models
{
    /// <summary>
    /// Данные вошедшего пользователя
    /// </summary>
    public class AuthViewModel
    {
        public Guid Id { get; set; }

        public string Login { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Organization { get; set; }

        public string Position { get; set; }

        /// <summary>
        /// Коды функций ролей пользователя
        /// </summary>
        public List<string> Functions { get; set; } = new List<string>();
    }
}
