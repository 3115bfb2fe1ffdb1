/*
 * Login form input; model validation rejects a request that lacks either the login or the
 * password.
 */
using System.ComponentModel.DataAnnotations;

namespace Briletec.MorBook.Api.Models
{
    public class LoginViewModel
    {
        [Required(ErrorMessage = "Поле 'Логин' обязательное для заполнения!")]
        public string Login { get; set; }
        [Required(ErrorMessage = "Поле 'Пароль' обязательное для заполнения!")]
        public string Password { get; set; }
    }
}
