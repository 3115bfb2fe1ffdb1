using System.IO;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Api.Options
{
    /// <summary>
    /// Настройки приложения (секция "GlobalOptions" в appsettings.json).
    /// </summary>
    public class GlobalOptions
    {
        /// <summary>
        /// Секция "Пронумеровано и прошнуровано" и её обязательные поля.
        /// </summary>
        public IsNumberedAndLacedOptions IsNumberedAndLaced { get; set; } = new IsNumberedAndLacedOptions();

        /// <summary>
        /// Папка шаблонов (относительно корневой папки приложения).
        /// </summary>
        public string TemplateFolder { get; set; }

        /// <summary>
        /// Папка файлов Excel-справочников.
        /// </summary>
        public string ExcelOdbcPath { get; set; }

        /// <summary>
        /// Папка лицензий.
        /// </summary>
        public string LicensesFolder { get; set; }

        /// <summary>
        /// Строка подключения к локальной БД.
        /// </summary>
        public string LocalConnectionString { get; set; }

        /// <summary>
        /// Полный путь к папке шаблонов.
        /// </summary>
        public string GetTemplatesFolderPath()
        {
            return Path.Combine(new LocalOptions().RootPath, TemplateFolder);
        }
    }

    /// <summary>
    /// Названия секции "Пронумеровано и прошнуровано" и её полей в шаблоне.
    /// </summary>
    public class IsNumberedAndLacedOptions
    {
        public string SectionName { get; set; }

        public string CreationDateTimeFieldName { get; set; }

        public string CreatorFioFieldName { get; set; }

        public string CreatorPositionFieldName { get; set; }
    }
}
