using System;
using System.IO;
using System.Security.Claims;
using System.Threading.Tasks;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Domain.Entities;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using NLog;

namespace Briletec.MorBook.Api.Controllers
{
    /// <summary>
    /// Базовый контроллер: маппер, логгер, текущий пользователь и пути к файлам шаблонов и журналов.
    /// </summary>
    public abstract class BaseController<T> : ControllerBase where T : BaseController<T>
    {
        /// <summary>
        /// Объект синхронизации для операций, которые нельзя выполнять параллельно.
        /// </summary>
        protected static readonly object Sync = new object();

        protected static readonly Logger Logger = LogManager.GetLogger(typeof(T).FullName);

        private readonly GlobalOptions _options;

        protected IMapper Mapper { get; }

        /// <summary>
        /// Идентификатор вошедшего пользователя.
        /// </summary>
        protected Guid UserId => Guid.TryParse(User?.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var id) ? id : Guid.Empty;

        protected BaseController(IMapper mapper, GlobalOptions globalOptions)
        {
            Mapper = mapper;
            _options = globalOptions;
        }

        /// <summary>
        /// Путь к файлу шаблона: папка шаблонов/Id шаблона/имя файла.
        /// </summary>
        protected string GetTemplateFilePath(Template template)
        {
            return Path.Combine(Path.Combine(_options.GetTemplatesFolderPath(), template.Id.ToString()).GetOrCreateDirectory(),
                template.FileNameHash);
        }

        /// <summary>
        /// Временная папка для загружаемых шаблонов.
        /// </summary>
        protected string GetTemplateTempDirectoryPath()
        {
            return Path.Combine(_options.GetTemplatesFolderPath(), "Temp").GetOrCreateDirectory();
        }

        /// <summary>
        /// Папка файлов журнала: папка шаблонов/Id шаблона/Id журнала.
        /// </summary>
        protected string GetJournalDirectoryPath(Journal journal)
        {
            return Path.Combine(_options.GetTemplatesFolderPath(), journal.TemplateId.ToString(), journal.Id.ToString())
                .GetOrCreateDirectory();
        }

        /// <summary>
        /// Путь к файлу скана служебной страницы журнала.
        /// </summary>
        protected string GetJournalScanFilePath(Journal journal)
        {
            return Path.Combine(GetJournalDirectoryPath(journal), journal.ScanFileName);
        }

        /// <summary>
        /// Сохраняет загруженный файл в папку под его именем.
        /// </summary>
        protected async Task SaveFormFileToDirectory(IFormFile file, string directory)
        {
            await using var stream = new FileStream(Path.Combine(directory.GetOrCreateDirectory(), Path.GetFileName(file.FileName)), FileMode.Create);
            await file.CopyToAsync(stream);
        }
    }
}
