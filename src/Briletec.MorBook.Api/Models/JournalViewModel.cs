using Briletec.MorBook.Api.Helpers;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Api.Models
{
    public class JournalViewModel : BaseViewModel
    {
        /// <summary>
        /// The name is built from Template, Subtype and PartNumber. A null Template gives an empty
        /// first part, and an empty Subtype drops the subtype text. For example, template "T",
        /// subtype "A" and part 2 give "T подтип A №2".
        /// </summary>
        public string Name => $"{Template?.Name} {(string.IsNullOrEmpty(Subtype) ? "" : "подтип " + Subtype)} №{PartNumber}";
        public bool IsArchive { get; set; }

        /// <summary>
        /// Контрольная сумма
        /// </summary>
        public string DbFileNameHash { get; set; }

        /// <summary>
        /// Имя файла скана
        /// </summary>
        public string ScanFileName { get; set; }

        /// <summary>
        /// Подтип
        /// </summary>
        public string Subtype { get; set; }

        /// <summary>
        /// Шаблон
        /// </summary>
        public Guid TemplateId { get; set; }

        /// <summary>
        /// Разделы
        /// </summary>
        public List<SectionViewModel> Sections { get; set; }

        /// <summary>
        /// Номер части
        /// </summary>
        public int PartNumber { get; set; }

        /// <summary>
        /// Дата начала
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Дата окончания
        /// </summary>
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Дата последнего снятия лицензии
        /// </summary>
        public DateTime? LastModifiedDate { get; set; }

        /// <summary>
        /// Если Microsoft word не установлен, то не выводить кнопку
        /// </summary>
        public bool CanPrintPdf { get; } = WordHelper.IsWordInstalled();

        /// <summary>
        /// Template may stay null, because Name reads it with a null-conditional.
        /// </summary>
        public TemplateViewModel Template { get; set; }
        /// <summary>
        /// Both license lists start empty rather than null, so they can be iterated and appended to
        /// without null checks.
        /// </summary>
        public List<LicenseViewModel> Licenses { get; set; } = new List<LicenseViewModel>();
        public List<LicenseViewModel> ExpiredLicenses { get; set; } = new List<LicenseViewModel>();
    }
}
