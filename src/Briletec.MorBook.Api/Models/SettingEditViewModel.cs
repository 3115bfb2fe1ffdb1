/*
 * Setting form data: description, code and value are required and length-limited, and Id may be
 * null.
 */
using Briletec.MorBook.Domain.Enums;
using System;
using System.ComponentModel.DataAnnotations;

namespace Briletec.MorBook.Api.Models
{
    public class SettingEditViewModel
    {
        public Guid? Id { get; set; }
        [Required(ErrorMessage = "Поле 'Описание' обязательное для заполнения!")]
        [StringLength(255, ErrorMessage = "Поле 'Описание' должно быть не более 255 символов!")]
        public string Description { get; set; }
        [Required(ErrorMessage = "Поле 'Код' обязательное для заполнения!")]
        [StringLength(50, ErrorMessage = "Поле 'Код' должно быть не более 50 символов!")]
        public string Code { get; set; }
        [Required(ErrorMessage = "Поле 'Значение' обязательное для заполнения!")]
        [StringLength(100, ErrorMessage = "Поле 'Значение' должно быть не более 100 символов!")]
        public string Value { get; set; }
        /// <summary>
        /// For a Logic setting only the exact string "true" shows as "Да"; any other value, such as
        /// "True" or null, shows "Нет". Other types show Value unchanged.
        /// </summary>
        public string ShowValue { get => SettingType == SettingType.Logic ?  (Value == "true" ? "Да" : "Нет") : Value; }
        /// <summary>
        /// ValueChecked is a separate flag and is not derived from Value here.
        /// </summary>
        public bool ValueChecked { get; set; }
        public SettingType SettingType { get; set; }
        
    }
}
