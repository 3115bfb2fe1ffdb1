/*
 * User form data checked by data annotations: login, password, surname and organization are
 * required, and every text field has a length cap. Role and journal links come both as id lists
 * and as full view models. All four lists start empty, so they are null only if a caller sets them
 * to null.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briletec.MorBook.Api.Models
{
    public class UserViewModel : BaseViewModel
    {
        [Required(ErrorMessage = "Поле 'Логин' обязательное для заполнения!")]
        [StringLength(50, ErrorMessage = "Поле 'Логин' должно быть не более 50 символов!")]
        public string Login { get; set; }
        /// <summary>
        /// NewPassword has no Required attribute, so it may be left empty; only its length, up to
        /// 100, is checked.
        /// </summary>
        [StringLength(100, ErrorMessage = "Поле 'Новый пароль' должно быть не более 100 символов!")]
        public string NewPassword { get; set; }
        /// <summary>
        /// Password is required on every validation of this model, so a form that omits it fails
        /// model validation.
        /// </summary>
        [Required(ErrorMessage = "Поле 'Пароль' обязательное для заполнения!")]
        [StringLength(100, ErrorMessage = "Поле 'Пароль' должно быть не более 100 символов!")]
        public string Password { get; set; }
        public bool IsChangedPassword { get; set; } = false;
        /// <summary>
        /// Активный пользователь
        /// </summary>
        public bool IsActive { get; set; } = true;

        [Required(ErrorMessage = "Поле 'Фамилия' обязательное для заполнения!")]
        [StringLength(100, ErrorMessage = "Поле 'Фамилия' должно быть не более 100 символов!")]
        public string Name { get; set; }
        /// <summary>
        /// EMail is only length-checked; no address format rule applies here.
        /// </summary>
        [StringLength(100, ErrorMessage = "Поле 'E-Mail' должно быть не более 100 символов!")]
        public string EMail { get; set; }
        [StringLength(100, ErrorMessage = "Поле 'Номер телефона' должно быть не более 100 символов!")]
        public string PhoneNumber { get; set; }
        [Required(ErrorMessage = "Поле 'Организация' обязательное для заполнения!")]
        [StringLength(100, ErrorMessage = "Поле 'Организация' должно быть не более 100 символов!")]
        public string Organization { get; set; }
        [StringLength(100, ErrorMessage = "Поле 'Должность' должно быть не более 100 символов!")]
        public string Position { get; set; }
        [StringLength(255, ErrorMessage = "Поле 'Описание' должно быть не более 255 символов!")]
        public string Description { get; set; }
        /// <summary>
        /// The uploaded signature file and the Signature string are separate members; nothing here
        /// fills one from the other.
        /// </summary>
        public IFormFile SignatureFile { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// ServerVersion and ServerVersionDate are plain strings without validation attributes.
        /// </summary>
        public string ServerVersion { get; set; }
        public string ServerVersionDate { get; set; }

        /// <summary>
        /// Роли пользователя
        /// </summary>
        public List<Guid> RoleIds { get; set; } = new List<Guid>();
        /// <summary>
        /// Роли пользователя
        /// </summary>
        public List<RoleViewModel> Roles { get; set; } = new List<RoleViewModel>();

        /// <summary>
        /// Журналы пользователя
        /// </summary>
        public List<Guid> JournalIds { get; set; } = new List<Guid>();
        /// <summary>
        /// Журналы пользователя
        /// </summary>
        public List<JournalViewModel> Journals { get; set; } = new List<JournalViewModel>();
    }
}
