/*
 * Exposes HTTP endpoints for reading, saving and deleting settings, and for checking a candidate
 * central-database path before it is used. ValidateUncPath runs its checks in order: the path must
 * pass model validation, differ from the stored value, exist as a file or directory, not be the
 * root of drive C, and be writable. It then builds a database configuration from the path and asks
 * the client whether to create a new central database or use the one found there. Errors are
 * raised as BusinessLogicException, and Post either updates an existing setting or adds a new one,
 * depending on whether the posted Id is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briletec.MorBook.Api.Extensions;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Migrations;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Controllers
{
    [Route("api/[controller]")]
    public class SettingsController : BaseController<SettingsController>
    {
        private readonly ISettingService _settingService;

        public SettingsController(ISettingService settingService, IMapper mapper, GlobalOptions globalOptions)
            : base(mapper, globalOptions)
        {
            _settingService = settingService;
        }

        [Authorize]
        [HttpGet("All")]
        public IActionResult All()
        {
            return new OkObjectResult(Mapper.Map<List<Setting>, List<SettingEditViewModel>>(_settingService.All().ToList()));
        }

        /// <summary>
        /// Without an id this returns an empty view model instead of looking anything up.
        /// </summary>
        [HttpGet("{id?}")]
        public IActionResult Get(Guid? id)
        {
            return new OkObjectResult(id.HasValue ? 
                Mapper.Map<Setting, SettingEditViewModel>(_settingService.Find(id)) : 
                new SettingEditViewModel());
        }

        [Authorize]
        [HttpPost("ValidateUncPath")]
        public IActionResult ValidateUncPath([FromBody] SettingEditViewModel settingEditViewModel)
        {
            if (!ModelState.IsValid)
            {
                throw new BusinessLogicException("Путь должен быть не более 100 символов!");
            }

            var setting = _settingService.Find(settingEditViewModel.Id);
            // An unchanged value returns isValid false, so the client treats it as nothing to
            // switch to.
            if (setting.Value == settingEditViewModel.Value)
                return new OkObjectResult(new {isValid = false, isCreateNewCentralDb = false, titleMessage = "", notice = ""});
            
            var isUnc = DirectoryExtension.IsUncPath(settingEditViewModel.Value);
            // A path that is neither an existing file nor an existing directory is rejected, with
            // a different message when the path is UNC.
            if (!System.IO.File.Exists(settingEditViewModel.Value) && !Directory.Exists(settingEditViewModel.Value))
            {
                var uncError = $"Сетевой путь '{settingEditViewModel.Value}' не найден. Проверьте настройки соединения.";
                var anotherError = $"Путь к директории неправильного формата или директория '{settingEditViewModel.Value}' не найдена.";
                throw new BusinessLogicException(isUnc ? uncError: anotherError);
            }

            // Both sides are resolved to full paths and trailing backslashes are trimmed, so "c:\"
            // and "C:" both become "C:" and match case-insensitively; other drive roots are not
            // caught here.
            if (string.Compare(Path.GetFullPath(settingEditViewModel.Value).TrimEnd('\\'), Path.GetFullPath(@"C:\").TrimEnd('\\'), StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                throw new BusinessLogicException("Путь до корня устройства вида С:\\ запрещен.");
            }
            // This runs before any database is opened, so an unwritable path fails here with its
            // own message.
            ValidateWritePermissions(settingEditViewModel.Value);

            var databaseConfiguration = DbConfigurationManager.GetCentralCommonDbConfiguration(settingEditViewModel.Value);

            // For SQLite the database is the file common.db inside the given folder; if it is
            // missing, the client is offered a new central database rather than receiving an
            // error.
            if (databaseConfiguration.Type == DatabaseType.Sqlite)
            {
                var dbPath = Path.Combine(settingEditViewModel.Value, "common.db");
                if (!System.IO.File.Exists(dbPath))
                {
                    return new OkObjectResult(new {isValid = true, isCreateNewCentralDb = true, titleMessage = "ЦБД не найдена", notice = $"По этому пути '{settingEditViewModel.Value}' файла ЦБД не обнаружено. Создать новую ЦБД?"});
                }
            }

            // The using declaration disposes the context when the method returns, including after
            // the early returns below.
            using var commonDb = new CommonContext(databaseConfiguration);

            // Migrations run before journals are counted, so the count is read from the upgraded
            // schema.
            if (commonDb.IsDatabaseAccessible())
            {
                MigrationRunner.MigrateUp(databaseConfiguration);
                return new OkObjectResult(new
                {
                    isValid = true,
                    isCreateNewCentralDb = false,
                    titleMessage = "ЦБД найдена",
                    notice = $"В базе сейчас ведется {commonDb.Journals.ToList().Count} журналов. Использовать эту базу данных? Произойдет выход из системы."
                });
            }
            // A configuration that cannot be reached is treated like a missing database and the
            // client is offered a new one.
            return new OkObjectResult(new {isValid = true, isCreateNewCentralDb = true, titleMessage = "ЦБД не найдена", notice = "Создать новую ЦБД?"});
        }

        /// <summary>
        /// Tests writability by creating and deleting a uniquely named file; any exception is
        /// logged and replaced by a BusinessLogicException that does not carry the original
        /// exception.
        /// </summary>
        [NonAction]
        private void ValidateWritePermissions(string path)
        {
            try
            {
                if (System.IO.File.Exists(path))
                {
                    // A file path is reduced to its containing directory so the probe file goes
                    // next to it.
                    path = new FileInfo(path).DirectoryName;
                }
                var testFile = Path.Combine(path, $"{Guid.NewGuid()}.txt");
                System.IO.File.WriteAllText(testFile, "TEST");
                System.IO.File.Delete(testFile);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw new BusinessLogicException("Отсутствует возможность записи в указанную директорию.");
            }
        }

        [Authorize]
        [HttpPost]
        public IActionResult Post([FromBody] SettingEditViewModel settingEditViewModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // This mapped entity is used only for the add branch; with an Id it is replaced by the
            // stored entity, which then receives the posted values and is updated.
            var setting = Mapper.Map<Setting>(settingEditViewModel);
            if (settingEditViewModel.Id.HasValue)
            {
                setting = _settingService.Find(settingEditViewModel.Id);
                Mapper.Map(settingEditViewModel, setting);
                _settingService.Update(setting);
            }
            else
            {
                _settingService.Add(setting);
            }
            return new OkObjectResult("Сохранение прошло успешно");
        }

        [Authorize]
        [HttpDelete("{id}")]
        public IActionResult Delete(Guid id)
        {
            _settingService.Delete(id);
            return Ok();
        }

        private static bool IsValidValue(string value, SettingType settingType)
        {
            return settingType switch
            {
                SettingType.Int32 => int.TryParse(value, out var intValue) && intValue > 0,
                SettingType.Int64 => long.TryParse(value, out var longValue) && longValue > 0,
                _ => !string.IsNullOrWhiteSpace(value)
            };
        }
    }
}
