/*
 * Runs the template upload as two requests and serves reads on stored templates, their sections,
 * fields and field references. ImportTemplate clears a temp folder and writes the upload there as
 * its only file. SaveTemplate then takes the first file in that folder and reads its Id and spread
 * properties. It stores a template record, a 30-day trial license and a copy of the file, then
 * simplifies and validates that copy. From the copy it builds sections, creates a journal for the
 * current user, and stores the sections both in the journal's own unit of work and as template
 * sections. If any step fails after the record exists, the record and the file's directory are
 * removed.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Services.Exceptions;
using Briletec.MorBook.Services.Journal;
using AutoMapper;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Briletec.MorBook.Api.Extensions;
using OpenXmlPowerTools;
using Briletec.MorBook.Api.Helpers;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Services.Contracts;
using System;
using Briletec.MorBook.Services.Contracts.DTO;

namespace Briletec.MorBook.Api.Controllers
{
    /// <summary>
    /// Every action needs an authorized caller, and routes are prefixed with api/Templates.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    public class TemplatesController : BaseController<TemplatesController>
    {
        /// <summary>
        /// Services arrive through the constructor; _globalOptions is kept here as well as passed
        /// to the base, because it supplies folder paths and the numbered-and-laced section
        /// settings.
        /// </summary>
        private readonly ITemplateService _templateService;
        private readonly ISettingService _settingService;
        private readonly IJournalService _journalService;
        private readonly GlobalOptions _globalOptions;
        private readonly ITemplateSectionService _templateSectionService;
        private readonly ITemplateFieldService _templateFieldService;
        private readonly IUserService _userService;
        private readonly IFieldReferenceService _fieldReferenceService;
        private readonly ILicenseService _licenseService;
        private readonly IOdbcService _odbcService;
        private readonly ISynchronizationService _synchronizationService;
        private readonly ILastSyncedDateTimeService _lastSyncedDateTimeService;
        public TemplatesController(
            IMapper mapper,
            ITemplateService templateService,
            ISettingService settingService,
            IJournalService journalService,
            GlobalOptions globalOptions, ITemplateSectionService templateSectionService, ITemplateFieldService templateFieldService, IUserService userService, ILicenseService licenseService, IFieldReferenceService fieldReferenceService, IOdbcService odbcService, ISynchronizationService synchronizationService, ILastSyncedDateTimeService lastSyncedDateTimeService) : base(mapper, globalOptions)
        {
            _templateService = templateService;
            _settingService = settingService;
            _journalService = journalService;
            _globalOptions = globalOptions;
            _templateSectionService = templateSectionService;
            _templateFieldService = templateFieldService;
            _userService = userService;
            _fieldReferenceService = fieldReferenceService;
            _licenseService = licenseService;
            _odbcService = odbcService;
            _synchronizationService = synchronizationService;
            _lastSyncedDateTimeService = lastSyncedDateTimeService;
        }

        /// <summary>
        /// With an id the overload taking that id is used; without one every template is listed;
        /// both results are mapped to view models.
        /// </summary>
        [HttpGet("All/{id?}")]
        public IActionResult All(Guid? id)
        {
            var templates = id.HasValue ? _templateService.All(id.Value) : _templateService.All().ToList();
            return new OkObjectResult(Mapper.Map<List<Template>, List<TemplateViewModel>>(templates));
        }

        [HttpGet("{id}")]
        public IActionResult Get(Guid id)
        {
            try
            {

                #region synchro with remote

                // Before reading, the local store is synchronized when the central database
                // reports itself reachable. The last-synced time is recorded only when Synchronize
                // returns true, and an unreachable database just skips this step.
                var dbState = _synchronizationService.GetCentralDbState();

                if (dbState.IsReachable)
                {
                    var isSynchronized = _synchronizationService.Synchronize(Mapper.Map<LocalOptions>(_globalOptions));
                    if (isSynchronized)
                    {
                        _lastSyncedDateTimeService.SetLastSyncedDateTime(DateTime.UtcNow);
                    }

                }
                #endregion
                Logger.Info("Начало загрузки шаблона!");

                // A missing id throws here, but the catch below rewraps it, so the caller sees the
                // generic load error with this one as the inner exception.
                var template = _templateService.All().FirstOrDefault(j => j.Id == id);
                if (template == null)
                    throw new BusinessLogicException("Шаблон отсутствует!");
                var templateViewModel = Mapper.Map<TemplateViewModel>(template);
                Logger.Info("Шаблон получен!");
                return new OkObjectResult(templateViewModel);
            }
            catch (Exception e)
            {

                // Every failure, including synchronization errors, is turned into a
                // BusinessLogicException carrying the original as inner exception.
                throw new BusinessLogicException("Ошибка при загрузке шаблона.", e);
            }

        }

        [HttpGet("TemplateFields/{id}")]
        public IActionResult GetTemplateFields(Guid id)
        {
            try
            {
                #region Validates

                // Fails fast for an unknown template instead of returning an empty reference list.
                var template = _templateService.All().FirstOrDefault(j => j.Id == id);
                if (template == null)
                    throw new BusinessLogicException("Шаблон отсутствует!");

                #endregion

                // Selects references whose field sits in a section of this template, by walking
                // field to section to template id.
                var fieldReferences = _fieldReferenceService.All().Where(fr => fr.TemplateField.TemplateSection.TemplateId == id)
                    .ToList();
                var fieldReferencesViewModels = Mapper.Map<List<FieldReference>, List<FieldsViewModel>>(fieldReferences);

                //Перебираем внешние поля, чтоб добавить в подсказку, в случае, если их источники не найдены.

                var notExist = fieldReferencesViewModels.Where(fr => fr.Type == ReferenceType.ExternalSource
                                                                     &&
                                                                     !_odbcService.DSNExists(fr.ReferenceSourceId)).ToList();

                // Only external-source references whose DSN is not found are flagged, so the
                // client can warn about them; the rest keep the value the mapping gave them.
                foreach (FieldsViewModel fieldsViewModel in notExist)
                {
                    fieldsViewModel.IsExistReference = false;
                }

                return new OkObjectResult(fieldReferencesViewModels);
            }
            catch (Exception e)
            {
                // Any failure, including the not-found case above, reaches the caller as this
                // wrapped error.
                throw new BusinessLogicException("Ошибка при загрузке полей шаблона.", e);
            }


        }

        /// <summary>
        /// Must be called after ImportTemplate, because the file is taken from the temp folder
        /// rather than from the request body; model supplies the name.
        /// </summary>
        [HttpPost("SaveTemplate")]
        public IActionResult SaveTemplate([FromBody] UploadTemplateViewModel model)
        {
            // Declared outside the try so both catch blocks can clean up; while it is still null,
            // DeleteTemplate does nothing.
            Template currentTemplate = null;
            try
            {
                // The private overload validates the Id property, rejects duplicates, stores the
                // record and license, and writes the file copy that is opened next.
                currentTemplate = SaveTemplate(GetTemplateTempPath(), model);

                // The stored copy under the template path is opened for writing, so simplification
                // and any changes made through the document affect that copy and not the temp
                // upload.
                using (WordprocessingDocument document = WordprocessingDocument.Open(GetTemplateFilePath(currentTemplate), true))
                {
                    #region Упрощение разметки документа.
                    //Чистит не допустимую разметку в документе.

                    var simplifyMarkupSettings = new SimplifyMarkupSettings
                    {
                        AcceptRevisions = false,
                        NormalizeXml = false,
                        RemoveBookmarks = false,
                        RemoveComments = false,
                        RemoveContentControls = false,
                        RemoveEndAndFootNotes = false,
                        RemoveFieldCodes = false,
                        RemoveGoBackBookmark = false,
                        RemoveHyperlinks = false,
                        RemoveLastRenderedPageBreak = false,
                        RemoveMarkupForDocumentComparison = false,
                        RemovePermissions = false,
                        RemoveProof = false,
                        RemoveRsidInfo = false,
                        RemoveSmartTags = false,
                        RemoveSoftHyphens = false,
                        RemoveWebHidden = false,
                        ReplaceTabsWithSpaces = false
                    };
                    // Every option in the settings object above is set to false, and the call runs
                    // with exactly those settings.
                    MarkupSimplifier.SimplifyMarkup(document, simplifyMarkupSettings);
                    #endregion

                    //Проверяем содержимое документа.
                    WordHelper.ValidateTemplate(document, currentTemplate.IsSpread);

                    #region Создание журнала.

                    //Получение пользовательских свойств.
                    var customDocumentProperties =
                        WordHelper.GetCustomProperties(document);

                    //Создание секций и их полей.
                    var sections = WordHelper.GetSectionProperties(document,
                        customDocumentProperties.ToList(), Mapper, _globalOptions, currentTemplate.IsSpread);

                    //Проверка на уникальность имени секции.
                    if (sections.Count !=
                        sections.Select(t => t.Name).Distinct().Count())
                    {
                        // Names are compared by count; for sections named A, B, A there are 3
                        // sections but 2 distinct names, so this throws and the catch deletes the
                        // template.
                        throw new BusinessLogicException("Название секции должно быть уникальным.");
                    }

                    //Проверяем, используется ли в шаблоне нумерация и сшивка
                    currentTemplate.IsNumberedAndLaced = IsNumberedAndLaced(sections, _globalOptions);
                    // IsNumberedAndLaced also sets the flag on the matching section object, so it
                    // must run before the sections are saved below for that flag to be stored with
                    // them.
                    _templateService.Update(currentTemplate);

                    #region Создание журнала.

                    // The journal is created for the new template with a null second argument and
                    // is then assigned to the calling user.
                    var journal = _journalService.Create(currentTemplate, null);
                    _userService.SetJournalToUser(UserId, journal.Id);

                    //Добавление секций журнала.
                    using (var journalUnitOfWork = new JournalUnitOfWork(currentTemplate.Id,
                        journal.DbFileNameHash, _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
                    {
                        // Sections go first to the journal's own store through its unit of work,
                        // then as template sections in the main store; both use the same list
                        // built from the document.
                        var sectionService = new SectionService(journalUnitOfWork);
                        SaveSections(sections, sectionService);
                        SaveSectionsForTemplate(sections, currentTemplate.Id);

                        // Each field whose part type is PartName gets one FieldValue with a null
                        // value in the journal store.
                        var sectionsViewModels = Mapper.Map<List<SectionViewModel>>(sections);
                        var partFields = sectionsViewModels.SelectMany(t => t.Fields)
                            .Where(t => t.PartType == PartType.PartName);
                        var fieldValueService = new FieldValueService(journalUnitOfWork);
                        foreach (FieldValueViewModel fieldViewModel in partFields)
                        {
                            fieldValueService.Add(new FieldValue() { Value = null, FieldId = fieldViewModel.FieldId });
                        }
                        // The journal is synchronized after its sections and values exist; the
                        // response is the new template's id.
                        _journalService.Synchronize(journal.Id, _globalOptions.GetTemplatesFolderPath());
                        return new OkObjectResult(currentTemplate.Id);
                    }

                    #endregion
                    #endregion
                }

            }
            catch (BusinessLogicException)
            {
                // Business errors are rethrown unchanged once the template has been removed.
                DeleteTemplate(currentTemplate);
                throw;
            }
            catch (Exception e)
            {
                DeleteTemplate(currentTemplate);
                // Other errors are wrapped with a generic save message after the same cleanup.
                throw new BusinessLogicException("Ошибка при сохранении шаблона.", e);

            }
        }
        //Удаление шаблона.
        [NonAction]
        private void DeleteTemplate(Template currentTemplate)
        {
            // Removes the stored record and the directory holding the template file; a null
            // template, when saving failed before a record was returned, does nothing.
            if (currentTemplate != null)
            {
                _templateService.Delete(currentTemplate.Id);
                GetTemplateFilePath(currentTemplate).DeleteFileDirectoryIfExist();
                Logger.Error($"Из системы удален шаблон: '{currentTemplate.Name}' из-за ошибки.");
            }
        }
        //Проверяет, используется ли нумерация и сшивка в шаблоне.
        [NonAction]
        private bool IsNumberedAndLaced(List<Section> sections, GlobalOptions globalOptions)
        {
            // The section is found by the configured name; when no section has it, the template is
            // simply not numbered and laced, and nothing throws.
            Section currentSection = sections.FirstOrDefault(s => s.Name == globalOptions.IsNumberedAndLaced.SectionName);
            //Если секция не обнаружена, возвращаем false. 
            if (currentSection == null) return false;
            //Иначе задаем свойство в true.
            else currentSection.IsNumberedAndLaced = true;

            // These three configured names are the only fields such a section may hold.
            var fieldNames = new string[]
            {
                globalOptions.IsNumberedAndLaced.CreationDateTimeFieldName,
                globalOptions.IsNumberedAndLaced.CreatorFioFieldName,
                globalOptions.IsNumberedAndLaced.CreatorPositionFieldName
            };

            // The flag was already set on the section above, even if the field checks below throw
            // or return false.
            var fields = currentSection.Fields;
            //Секция должна состоять ровно из 3-х полей.
            if (fields.Count != 3)
            {
                // A section with, say, 2 or 4 fields throws; the message lists the three required
                // names.
                throw new BusinessLogicException(
                    $"Cекция \'{globalOptions.IsNumberedAndLaced.SectionName}\' \n" +
                    $"\t\t\t\t\t\t\t\t\t\t\t\t\t\t   должна состоять из 3-x полей: {string.Join(", ", fieldNames)}");
            }

            // True only when every one of the three names is found in the section's fields.
            return fieldNames.All(requiredFieldName =>
                WordHelper.CheckSectionFieldExistence(fields, globalOptions.IsNumberedAndLaced.SectionName,
                    requiredFieldName));
        }

        [HttpPost]
        public IActionResult Post([FromBody] UploadFieldsViewModel model)
        {
            // An invalid body returns 400 with the model state before anything is changed.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // The client's list replaces the template's references as a whole: existing ones
                // for the template are deleted and then each new one is added one at a time.
                var newFieldReferences = Mapper.Map<List<FieldReference>>(model.Fields);
                var oldFieldReferences = _fieldReferenceService.All().Where(fr => fr.TemplateField.TemplateSection.TemplateId == model.TemplateId).ToList();
                _fieldReferenceService.DeleteGroup(oldFieldReferences);
                foreach (FieldReference fieldReference in newFieldReferences)
                {
                    _fieldReferenceService.Add(fieldReference);
                }
                return Ok();
            }
            catch (Exception)
            {
                // The original exception is not attached here, unlike the other actions.
                throw new BusinessLogicException("Ошибка при сохранении настроек полей.");
            }


        }

        /// <summary>
        /// Returns the service's uniqueness answer for the name; id is optional and is passed
        /// through unchanged.
        /// </summary>
        [HttpGet("IsNameUnique")]
        public IActionResult IsNameUnique(Guid? id, string name)
        {
            return new OkObjectResult(_templateService.IsNameUnique(id, name));
        }

        #region Шаблоны

        [NonAction]
        private Template SaveTemplate(string filePath, UploadTemplateViewModel model)
        {
            // Set by TryParse below; the method has thrown before it is read if parsing fails.
            Guid templateGuid;
            bool isLandscape = false;

            using (WordprocessingDocument document = WordprocessingDocument.Open(filePath, true))

            {
                #region Валидация документа и получение ориентации.

                // The template must carry an Id custom property with a non-blank value that parses
                // as a Guid; otherwise it is rejected as not coming from the expected source
                // application.
                var idProperty = WordHelper.GetCustomProperties(document)
                    .FirstOrDefault(t => t.Name == "Id");
                var idValue = (string)idProperty?.Value;

                if (idProperty == null || string.IsNullOrWhiteSpace(idValue))
                {
                    throw new BusinessLogicException(
                        $"Импортируемый шаблон не из приложения 'Лицензирование'");
                }

                if (!Guid.TryParse(idValue, out templateGuid))
                {
                    throw new BusinessLogicException(
                        $"Импортируемый шаблон не из приложения 'Лицензирование'");
                }

                // Custom properties are read a second time here to find the spread flag.
                var isSpreadProperty = WordHelper.GetCustomProperties(document)
                    .FirstOrDefault(t => t.Name == "В разворот");

                // A missing property counts as "нет"; the value is lowercased before comparison,
                // so "Да" and "да" both give true. The result is written into model so the Add
                // below stores it.
                var isSpread = (((string)(isSpreadProperty?.Value)) ?? "нет").ToLower() == "да";
                model.IsSpread = isSpread;

                // Orientation is read while the document is still open, because the using block
                // closes it.
                isLandscape = WordHelper.IsLandscapeOrientation(document);
                #endregion
            }

            //Шаблон уже существует в системе.
            if (_templateService.Find(templateGuid) != null)
            {
                // A template whose Id is already stored is refused before anything is written.
                throw new BusinessLogicException("Импортируемый шаблон уже существует в системе.");
            }

            // One stream serves twice: it is copied into memory for FileContent and later copied
            // again to the template file path.
            using (var fileStream = System.IO.File.Open(filePath, FileMode.Open))
            {
                //Сохранение шаблона в системе.
                var fileContent = new byte[0];
                using (var memoryStream = new MemoryStream())
                {
                    fileStream.CopyTo(memoryStream);
                    // Resetting the position lets the second copy at the end read from the start;
                    // without it the saved file would be empty.
                    fileStream.Position = 0;
                    fileContent = memoryStream.ToArray();

                    // CreationDate uses local time, while the last-synced time in Get uses UTC.
                    var template = _templateService.Add(new Template
                    {
                        Id = templateGuid,
                        Name = model.Name,
                        IsSpread = model.IsSpread,
                        IsLandscapeOrientation = isLandscape,
                        CreationDate = DateTime.Now,
                        FileContent = fileContent
                    });

                    Logger.Info($"В систему добавлен шаблон: '{template.Name}'," +
                                $"в разворот: {(template.IsSpread ? "'да'" : "'нет'")}," +
                                $"с ориентацией: {(template.IsLandscapeOrientation ? "'альбомной'" : "'книжной'")}.");

                    // Each new template gets a trial license that expires 30 days after upload and
                    // is linked only to this template.
                    _licenseService.Add(new License()
                    {
                        LicenseTemplates = new List<LicenseTemplate>
                        {
                            new LicenseTemplate
                            {
                                TemplateId = template.Id,
                            }
                        },
                        UploadDate = DateTime.Now,
                        Expiration = DateTime.Now.AddDays(30),
                        PublicKey = "TRIAL_LICENSE",
                        Name = "Временная лицензия"
                    });


                    //Сохранение файла шаблона.
                    using (var dest = new FileStream(GetTemplateFilePath(template), FileMode.Create))
                    {
                        // Returning inside the using blocks still disposes the destination, file
                        // and memory streams.
                        fileStream.CopyTo(dest);
                        return template;
                    }
                }
            }
        }
        [NonAction]
        private string GetTemplateTempPath()
        {
            // Returns the first file in the temp folder, or null when the folder has no files.
            var templatesTemp = GetTemplateTempDirectoryPath();
            return Directory.GetFiles(templatesTemp).FirstOrDefault();

        }

        [NonAction]
        private async Task SaveTempTemplate(IFormFile file)
        {

            // Clearing the folder keeps this upload the only file there, so GetTemplateTempPath
            // picks it; it also stops FileMode.CreateNew from throwing on an existing Temp.docm.
            var templatesTemp = GetTemplateTempDirectoryPath();

            //Удаление всех существующих файлов в папке.
            foreach (var tempFile in Directory.GetFiles(templatesTemp))
            {
                System.IO.File.Delete(tempFile);
            }

            await using (var fileStream = new FileStream(Path.Combine(templatesTemp, "Temp.docm"), FileMode.CreateNew))
            {
                // The whole upload is copied asynchronously before the stream is closed.
                await file.CopyToAsync(fileStream);
            }
        }

        [HttpPost("ImportTemplate")]
        public async Task<IActionResult> ImportTemplate(IFormFile file)
        {
            // A zero-length upload is rejected before the temp folder is touched.
            if (!(file.Length > 0)) throw new Exception("Файл пустой.");
            // The file is only staged here; SaveTemplate must be called next to turn it into a
            // template.
            await SaveTempTemplate(file);
            return Ok();
        }

        #endregion

        #region Секции.

        [HttpGet("GetSections/{templateId}")]
        public IActionResult GetSections(Guid templateId)
        {
            // Returns the template sections stored for this template by SaveSectionsForTemplate.
            var sections = Mapper.Map<List<TemplateSection>, List<TemplateSectionViewModel>>(_templateSectionService.All().Where(j => j.TemplateId == templateId).ToList());
            return new OkObjectResult(sections);
        }
        [HttpGet("GetFields/{sectionId}")]
        public IActionResult GetFields(Guid sectionId)
        {
            // Returns the fields of one template section, matched by section id.
            var fields = Mapper.Map<List<TemplateField>, List<TemplateFieldViewModel>>(_templateFieldService.All().Where(j => j.TemplateSectionId == sectionId).ToList());
            return new OkObjectResult(fields);
        }

        //Сохранение секций.
        [NonAction]
        private void SaveSections(List<Section> sections,
            SectionService sectionService)
        {
            // Adds each section through the journal-bound service, so the rows go to that
            // journal's store.
            foreach (var section in sections)
            {
                sectionService.Add(section);
            }
        }

        [NonAction]
        private void SaveSectionsForTemplate(List<Section> sections, Guid templateId)
        {
            foreach (var section in sections)
            {
                // Each section is mapped to a template section tied to the template id, giving the
                // main store its own copy of the structure.
                var templateSection = Mapper.Map<TemplateSection>(section);
                templateSection.TemplateId = templateId;
                _templateSectionService.Add(templateSection);
            }
        }
        #endregion
    }
}
