/*
 * Serves the journal HTTP API. It lists journals and loads a journal with its sections, per-user
 * page sizes and reference dropdown data. It saves header values and new table records, marks
 * records as errors, builds Word or PDF output from the template file, closes journals, creates
 * new parts or subtypes, and synchronises local and central data. Nearly every journal-specific
 * action opens a JournalUnitOfWork from the journal's TemplateId and DbFileNameHash, the templates
 * folder and a UNC path, then creates section, field or field-value services over it. SignFields
 * stores a hash map in each saved record and CheckSignFields recomputes it on view. Close and Sync
 * share one sequence: close, check template licenses, CreateCopy, CopySections, Synchronize; Close
 * runs it under the lock from GetLocks.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Briletec.MorBook.Api.Extensions;
using Briletec.MorBook.Api.Helpers;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts.Dapper;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain;
using Briletec.MorBook.Domain.DTOS;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Domain.SearchCriteria;
using Briletec.MorBook.Migrations;
using Briletec.MorBook.Services;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Contracts.DTO;
using Briletec.MorBook.Services.Contracts.Journal;
using Briletec.MorBook.Services.Exceptions;
using Briletec.MorBook.Services.Journal;
using AutoMapper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Medallion.Threading;
using Medallion.Threading.FileSystem;
using Medallion.Threading.SqlServer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Newtonsoft.Json;
using NLog;
using Formatting = Newtonsoft.Json.Formatting;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;

#endregion

namespace Briletec.MorBook.Api.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller. UserId, inherited from the base controller,
    /// scopes list results, per-user page sizes, journal access checks and the user added to new
    /// journal parts.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    public class JournalsController : BaseController<JournalsController>
    {
        private readonly ITemplateService _templateService;
        private readonly IUserService _userService;
        private readonly IJournalService _journalService;
        private readonly ISettingService _settingService;
        /// <summary>
        /// Not injected. Get, GetSectionTableFields, GetSectionPart, GetSpreadJournal and
        /// CopySections each reassign it to a SectionService over their own unit of work, so its
        /// value is only meaningful right after the method that set it.
        /// </summary>
        private ISectionService _sectionService;
        /// <summary>
        /// Like _sectionService, this is assigned in GetSectionPart and GetJournal to a
        /// FieldService over the unit of work those methods open.
        /// </summary>
        private IFieldService _fieldService;
        /// <summary>
        /// Supplies the local templates folder and the configured section and field names that
        /// identify the numbered-and-laced service section.
        /// </summary>
        private GlobalOptions _globalOptions;
        private readonly IFieldReferenceService _fieldReferenceService;
        private readonly IReferenceService _referenceService;
        private readonly IOdbcService _odbcService;
        private readonly ITemplateSectionService _templateSectionService;
        private readonly ITemplateFieldService _templateFieldService;
        private readonly ILicenseService _licenseService;
        private readonly IJournalDapperRepository _journalDapperRepository;

        /// <summary>
        /// Only stores the injected services. The single side effect is the WordHelper signature
        /// size set below.
        /// </summary>
        public JournalsController(IMapper mapper, ITemplateService templateService, IUserService userService,
            IJournalService journalService, ISettingService settingService, IFieldReferenceService fieldReferenceService,
            IReferenceService referenceService, IOdbcService odbcService, ITemplateSectionService templateSectionService,
            ITemplateFieldService templateFieldService, ILicenseService licenseService, IJournalDapperRepository journalDapperRepository,
            GlobalOptions globalOptions)
            : base(mapper, globalOptions)
        {
            _templateService = templateService;
            _userService = userService;
            _journalService = journalService;
            _settingService = settingService;
            _fieldReferenceService = fieldReferenceService;
            _referenceService = referenceService;
            _odbcService = odbcService;
            _globalOptions = globalOptions;
            _templateSectionService = templateSectionService;
            _templateFieldService = templateFieldService;
            _licenseService = licenseService;
            _journalDapperRepository = journalDapperRepository;

            // WordHelper.SignatureWidth and SignatureHeight are static, so every construction
            // overwrites the size used by all later WordHelper calls in the process with the
            // current setting values.
            WordHelper.SignatureWidth = _settingService.GetSignatureImageWidth();
            WordHelper.SignatureHeight = _settingService.GetSignatureImageHeight();
        }

        /// <summary>
        /// Returns the journal list for the current user. The two flags pass straight into the
        /// repository search criteria.
        /// </summary>
        [HttpGet]
        [Route("All")]
        public IActionResult All(bool isArchive = false, bool isAll = false)
        {
            // The user id is passed as an upper-case string, so the repository comparison sees the
            // Guid in that form.
            var journals = _journalDapperRepository.All(new JournalSearchCriteria() {IsArchive = isArchive, IsAll = isAll, UserId = UserId.ToString().ToUpper()});
            // CanPrintPdf depends only on whether Word is installed on the server, so every
            // journal in the list gets the same value.
            journals.ForEach(t => t.CanPrintPdf = WordHelper.IsWordInstalled());
            return new OkObjectResult(journals);
        }

        /// <summary>
        /// Appends the active and expired licenses of the journal's template to the view model and
        /// returns that same instance. The Licenses and ExpiredLicenses lists must already exist.
        /// Close, Sync and CreateJournal create a new journal part only when Licenses ends up
        /// non-empty.
        /// </summary>
        private JournalViewModel GetJournalLicenses(JournalViewModel journal)
        {
            var licenses = _licenseService.AllForTemplate(journal.TemplateId);
            var expiredLicenses = _licenseService.AllExpiredForTemplate(journal.TemplateId);
            journal.Licenses.AddRange(Mapper.Map<List<LicenseViewModel>>(licenses));
            journal.ExpiredLicenses.AddRange(Mapper.Map<List<LicenseViewModel>>(expiredLicenses));
            return journal;
        }

        /// <summary>
        /// The ConnectionViewModel is reused here: its ConnectionString must hold a journal id. The
        /// result is the template sections of that journal's template.
        /// </summary>
        [HttpGet]
        [Route("tables")]
        public IActionResult GetSections(ConnectionViewModel model)
        {
            try
            {
                // A value that is not a Guid skips the lookup and reaches the throw below.
                if (Guid.TryParse(model.ConnectionString, out var id))
                {
                    var journal = _journalService.Find(id);
                    var sections = Mapper.Map<List<TemplateSectionViewModel>>(_templateSectionService.All()
                            .Where(j => j.TemplateId == journal.TemplateId)
                            .ToList()
                        );

                    return new OkObjectResult(sections);
                }
                // This throw is inside the try, so the catch below rewraps it. The client always
                // gets the generic sheet-loading message, with this exception as the inner one.
                throw new BusinessLogicException("Неверный идентификатор справочника.");
            }
            catch (Exception e)
            {
                // Every failure, including a missing journal, surfaces with this one message and
                // the original exception attached.
                throw new BusinessLogicException("При получении листов документа произошла ошибка.", e);
            }
        }

        /// <summary>
        /// Here TableName must hold a template section id. Only that section's table-part fields
        /// are returned, never header fields.
        /// </summary>
        [HttpGet]
        [Route("columns")]
        public IActionResult GetColumns(ConnectionViewModel model)
        {
            try
            {
                // A non-Guid TableName reaches the throw below and is rewrapped by the catch, just
                // as in GetSections.
                if (Guid.TryParse(model.TableName, out var id))
                {
                    var columns = Mapper.Map<List<TemplateFieldViewModel>>(_templateFieldService.All()
                            .Where(j => j.TemplateSectionId == id && j.PartType == PartType.TablePart).ToList()
                        );
                    return new OkObjectResult(columns);
                }
                throw new BusinessLogicException("Неверный идентификатор справочника.");
            }
            catch (Exception e)
            {
                throw new BusinessLogicException("Ошибка при получении списка столбцов.", e);
            }
        }

        /// <summary>
        /// With no id this returns an empty JournalViewModel and loads nothing. With an id it
        /// returns the journal with ordered sections, the caller's page sizes and dropdown data for
        /// every field bound to a reference.
        /// </summary>
        [HttpGet]
        [Route("{id?}")]
        public IActionResult Get(Guid? id)
        {
            // Takes the static Sync object from the base controller, so journal loads in this
            // process run one at a time.
            lock (BaseController<JournalsController>.Sync)
            {
                var journal = new JournalViewModel();
                if (id != null)
                {
                    Logger.Info("Начало загрузки журнала!");
                    // A journal that cannot be found maps to null and is reported as not yet
                    // synchronised.
                    journal = Mapper.Map<JournalViewModel>(_journalService.Find(id));
                    if (journal == null)
                    {
                        throw new BusinessLogicException("Ошибка при открытии журнала.\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t  Журнал не был синхронизирован.\n\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t  Для синхронизации откройте журнал в режиме онлайн.");
                    }

                    Logger.Info("Журнал: " + journal.Name + "!");
                    using (var unitOfWork =
                        new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash, _globalOptions.GetTemplatesFolderPath(),
                            _settingService.GetUncPath()))
                    {
                        _sectionService = new SectionService(unitOfWork);

                        Logger.Info("Загрузка секций!");
                        // Sections are sorted by Number and each section's fields by Number before
                        // mapping, so the client receives them in template order.
                        var sections = _sectionService.All().OrderBy(t => t.Number).ToList();
                        foreach (var section in sections)
                        {
                            section.Fields = section.Fields.OrderBy(f => f.Number)
                                .ToList();
                        }

                        journal.Sections = Mapper.Map<List<SectionViewModel>>(sections);
                        // Per-user page size. The first time a user opens a section, a
                        // JournalUserSetting is created from the section's default PageSize and
                        // used at once. Later opens read the stored value, which
                        // UpdateSectionPageSize changes.
                        foreach (var section in journal.Sections)
                        {
                            var journalUserSetting = _journalService.FindJournalUserSetting(id.GetValueOrDefault(), section.Id.Value, UserId);
                            if (journalUserSetting == null)
                            {
                                _journalService.AddJournalUserSetting(new JournalUserSetting() {JournalId = id.GetValueOrDefault(), SectionId = section.Id.GetValueOrDefault(), UserId = UserId, PageSize = section.PageSize});
                                section.ViewedPageSize = section.PageSize;
                            }
                            else
                            {
                                section.ViewedPageSize = journalUserSetting.PageSize;
                            }
                        }

                        Logger.Info("Начало загрузки справочников!");
                        // Runs over every field of every section. A field whose FieldId matches a
                        // field-reference TemplateFieldId becomes a dropdown. Fields without a
                        // reference are left untouched.
                        foreach (var fieldValueViewModel in journal.Sections.SelectMany(t => t.Fields))
                        {
                            var fieldReference = _fieldReferenceService.All().FirstOrDefault(t => t.TemplateFieldId == fieldValueViewModel.FieldId);
                            if (fieldReference != null)
                            {
                                Logger.Info("Справочник есть у поля!");
                                try
                                {
                                    // IsSelectable is set before anything is loaded. The catch
                                    // below turns it off again, so a broken reference only
                                    // disables that field's dropdown and the journal still opens.
                                    fieldValueViewModel.IsSelectable = true;
                                    fieldValueViewModel.ReferenceId = fieldReference.ReferenceId;
                                    // Registry references point at another journal. SourceId must
                                    // parse as that journal's id and TableName as a section id in
                                    // it. The select list is read from that journal's own database
                                    // through a second unit of work.
                                    if (fieldReference.Reference.Type == ReferenceType.Registry)
                                    {
                                        if (!Guid.TryParse(fieldReference.Reference.SourceId, out var journalId))
                                        {
                                            Logger.Info("В справочнике не корректная ссылка на журнал!");
                                            throw new BusinessLogicException("В справочнике не корректная ссылка на журнал.");
                                        }

                                        var dbJournal = _journalService.Find(journalId);
                                        using (var journalUnitOfWork = new JournalUnitOfWork(dbJournal.TemplateId,
                                            dbJournal.DbFileNameHash, _globalOptions.GetTemplatesFolderPath(),
                                            _settingService.GetUncPath()))
                                        {
                                            var fieldValueService = new FieldValueService(journalUnitOfWork);
                                            var sectionService = new SectionService(journalUnitOfWork);
                                            if (!Guid.TryParse(fieldReference.Reference.TableName, out var tableGuid))
                                            {
                                                Logger.Info("В справочнике не корректная ссылка на таблицу журнала!");
                                                throw new BusinessLogicException("В справочнике не корректная ссылка на таблицу журнала.");
                                            }

                                            // Only the referenced section's table-part columns are
                                            // passed on. GetData filters them with the
                                            // reference-level and binding-level JournalExpression.
                                            var tableColumns = sectionService.Find(tableGuid).Fields.Where(t => t.PartType == PartType.TablePart)
                                                .ToList();
                                            fieldValueViewModel.SelectList =
                                                fieldValueService.GetData(tableColumns, fieldReference.Reference.JournalExpression,
                                                    fieldReference.JournalExpression);
                                        }
                                    }
                                    else
                                    {
                                        // Any other reference type is read through the ODBC
                                        // service. The connection string is built by the reference
                                        // service before the DSN check.
                                        var connectionString = _referenceService.GetConnectionString(fieldReference.Reference);
                                        Logger.Info($"Справочник по типу EXCEL или ODBC! ({fieldReference.Reference.Type})");
                                        // An ODBC source whose DSN is not defined on this machine
                                        // disables the dropdown quietly, with no error logged, and
                                        // moves on to the next field.
                                        if (fieldReference.Reference.Type == ReferenceType.Odbc &&
                                            !_odbcService.DSNExists(fieldReference.Reference.SourceId))
                                        {
                                            fieldValueViewModel.IsSelectable = false;
                                            continue;
                                        }

                                        Logger.Info("Получение данных справочника!");

                                        fieldValueViewModel.SelectList = _odbcService.GetData(new OdbcData()
                                        {
                                            ConnectionString = connectionString,
                                            TableName = fieldReference.Reference.TableName,
                                            KeyExpression = fieldReference.Reference.Expression
                                        }, fieldReference);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // Errors are logged and swallowed per field. The request still
                                    // returns the journal.
                                    Logger.Error(e, "Ошибка при загрузке справочника!");
                                    fieldValueViewModel.IsSelectable = false;
                                }
                            }
                        }
                    }
                }

                return new OkObjectResult(journal);
            }
        }

        /// <summary>
        /// Expects the user's setting row to exist already; Get creates it the first time the
        /// journal is opened. The stored size is replaced by the given value with no range check.
        /// </summary>
        [HttpGet]
        [Route("UpdateSectionPageSize/{id}/{sectionId}/{pageSize}")]
        public IActionResult UpdateSectionPageSize(Guid id, Guid sectionId, int pageSize)
        {
            var journalUserSetting = _journalService.FindJournalUserSetting(id, sectionId, UserId);
            journalUserSetting.PageSize = pageSize;
            _journalService.UpdateJournalUserSetting(journalUserSetting);
            return Ok(new {AlertType = "success", Message = "Кол-во строк в таблице обновлено."});
        }

        /// <summary>
        /// Saves one form submission into one section. Header values are inserted or updated at Row
        /// 0. Table values become one new record appended after the last stored row. Sign hashes
        /// are attached before the values are split over rows.
        /// </summary>
        [HttpPost]
        [Route("{id}/{sectionId}")]
        public IActionResult Post(Guid id, Guid sectionId, [FromBody] IEnumerable<FieldValueViewModel> fields)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            Logger.Log(LogLevel.Info, $"[AddNewLine] Сохранение записи в журнал. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
            // Every return path below commits this transaction, including the overflow reply. An
            // exception leaves it uncommitted, and disposing it then rolls it back.
            using (var transaction = new CommittableTransaction(TimeSpan.FromSeconds(240)))
            {
                var responseMessage = "Запись сохранена.";

                var journal = _journalService.Find(id);
                using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                    _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
                {
                    var fieldValueService = new FieldValueService(unitOfWork);
                    var headerFields = fields.Where(f => f.PartType == PartType.Header);
                    var tableFields = fields.Where(f => f.PartType == PartType.TablePart).ToList();
                    var section = new SectionService(unitOfWork).Find(sectionId);

                    // Each header field keeps one value at Row 0. The lookup covers all field
                    // values, not just this section's, so the FieldId alone identifies it.
                    foreach (var hField in headerFields)
                    {
                        var fv = fieldValueService.All().FirstOrDefault(fv => fv.FieldId == hField.FieldId);
                        if (fv == null)
                        {
                            fieldValueService.Add(new FieldValue
                            {
                                Value = hField.Value,
                                DigitalSignature = hField.DigitalSignature,
                                FieldId = hField.FieldId,
                                Row = 0
                            });
                        }
                        else
                        {
                            fv.Value = hField.Value;
                            fv.DigitalSignature = hField.DigitalSignature;
                            // Resetting IsSynced marks the edited value for the next
                            // synchronisation.
                            fv.IsSynced = false;
                            fv.Row = 0;
                            fieldValueService.Update(fv);
                        }
                    }

                    if (tableFields.Any())
                    {
                        // The new record starts one past the highest Row stored for this section's
                        // table part. For example, stored rows 0 to 4 give rowIndex 5, and an
                        // empty table gives 0.
                        var lastValue = fieldValueService.All().Where(t => t.Field.SectionId == sectionId && t.Field.PartType == PartType.TablePart)
                            .OrderByDescending(x => x.Row).FirstOrDefault();
                        int rowIndex = 0;
                        if (lastValue != null)
                        {
                            rowIndex = lastValue.Row + 1;
                        }

                        // The temporary Field objects carry only Name, Type and Length, which
                        // SignFields and SplitIntoRows read. They are set to null before saving,
                        // so only FieldId links each value to its field.
                        var fieldValues = tableFields
                            .Select(t => new FieldValue
                            {
                                Row = rowIndex,
                                Value = t.Value,
                                DigitalSignature = t.DigitalSignature,
                                FullName = t.FullName,
                                FieldId = t.FieldId,
                                Field = new Field
                                {
                                    Length = t.Length,
                                    Type = t.Type,
                                    Name = t.Name
                                }
                            })
                            .ToList();

                        // Hashes are computed over the whole values as posted, before
                        // SplitIntoRows can spread them over several physical rows.
                        SignFields(fieldValues);

                        TableFieldHelper.SplitIntoRows(fieldValues, rowIndex);
                        // After the split, the highest Row is the last physical row this record
                        // uses.
                        var currentRow = fieldValues.Max(t => t.Row);
                        // Overflow is checked against TablePartMaxRows, whose valid rows are 0 to
                        // max-1. With max 50, a record ending on row 50 overflows. The save is
                        // refused only when the central database is unreachable; otherwise it goes
                        // ahead past the limit.
                        if (currentRow > section.TablePartMaxRows - 1)
                        {
                            if (!_journalService.IsCentralDatabaseAccessable())
                            {
                                // The refusal still commits, so header values written above are
                                // kept while no table values are added. The client gets 400 with
                                // Overflow = true.
                                transaction.Commit();
                                stopwatch.Stop();
                                Logger.Log(LogLevel.Info, $"[AddNewLine] ({stopwatch.Elapsed:s\\.fff} sec) Завершение сохранения записи в журнал. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
                                return BadRequest(new
                                {
                                    AlertType = "info", Message = "Журнал переполнен. Данные не сохранились.",
                                    Overflow = true
                                });
                            }
                        }

                        var rowsCount = currentRow - (lastValue?.Row ?? 0);

                        // Each value gets a fresh Id and a UTC CreatedAt. Values of one record
                        // share the same starting rowIndex even when the split moved some to later
                        // rows.
                        fieldValues.ForEach(fv =>
                        {
                            fv.Id = Guid.NewGuid();
                            fv.Field = null;
                            fv.CreatedAt = DateTime.UtcNow;
                            fieldValueService.Add(fv);
                        });

                        // If the journal is already archived, the record has still been added
                        // above, and Sync runs at once. When synchronisation reports CloseJournal,
                        // Sync closes the parts and may create the next one, so the client is told
                        // to refresh.
                        if (journal.IsArchive)
                        {
                            _journalService.Update(journal);
                            Sync(journal.Id);
                            transaction.Commit();
                            stopwatch.Stop();
                            Logger.Log(LogLevel.Info, $"[JournalsController] [Save new Line] ({stopwatch.Elapsed:s\\.fff} sec) Завершение сохранения записи в журнал. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
                            return Ok(new
                            {
                                AlertType = "success", Message = "Текущий журнал в архиве. Запись сохранена в следующий журнал.",
                                ForceRefresh = true
                            });
                        }
                    }

                    // The normal path updates the journal entity, then commits and reports
                    // Overflow = false.
                    _journalService.Update(journal);
                    transaction.Commit();
                    stopwatch.Stop();
                    Logger.Log(LogLevel.Info, $"[AddNewLine] ({stopwatch.Elapsed:s\\.fff} sec) Завершение сохранения записи в журнал. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
                    return Ok(new {AlertType = "success", Message = responseMessage, Overflow = false});
                }
            }
        }

        /// <summary>
        /// Returns the section's table part as one dictionary per stored Row, keyed by field name.
        /// Each dictionary also carries error flags and its row number.
        /// </summary>
        [HttpGet]
        [Route("GetSectionTableFields")]
        public IActionResult GetSectionTableFields(Guid journalId, Guid sectionId)
        {
            var values = new List<Dictionary<string, object>>();
            var journal = _journalService.Find(journalId);
            if (journal == null)
            {
                // Same not-synchronised message as Get, but with different spacing inside the
                // text.
                throw new BusinessLogicException("Ошибка при открытии журнала.\n\t\t\t\t\t\t\t\t\t\t\t\t   Журнал не был синхронизирован.\n\t\t\t\t\t\t\t\t\t\t\t\t   Для синхронизации откройте журнал в режиме онлайн.");
            }

            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                _sectionService = new SectionService(unitOfWork);

                var fieldValueService = new FieldValueService(unitOfWork);
                // Values are read in Row order, which fixes both the order of the groups below and
                // which cell is found first for a row.
                var dbValues = (from f in fieldValueService.All().OrderBy(t => t.Row)
                        .Where(t => t.Field.PartType == PartType.TablePart && t.Field.SectionId == sectionId)
                    select f).ToList();
                var viewModels = Mapper.Map<List<FieldValueViewModel>>(dbValues);
                // Date cells that parse as a date are shown in Russian long form, day then month
                // name, year and "г.". Text that does not parse is left unchanged.
                foreach (var cellWordField in viewModels.Where(t =>
                    t.Type == PropertyType.Date && !string.IsNullOrEmpty(t.Value)))
                {
                    cellWordField.Value = DateTime.TryParse(cellWordField.Value, out var dateTime)
                        ? dateTime.ToString("d MMMM yyyy г.", CultureInfo.GetCultureInfo("ru-ru"))
                        : cellWordField.Value;
                }

                // One dictionary per Row. Field names must be unique within a row, or ToDictionary
                // throws. Signature cells become a JSON string holding Value, Signature and fio,
                // so the client gets the signer's short name along with the signature.
                values = (from u in viewModels
                        group u by u.Row
                        into groups
                        select groups).ToList()
                    .Select(x =>
                        x.ToDictionary(tableCellWordField => tableCellWordField.Name,
                            tableCellWordField =>
                                (object) (WordHelper.IsFieldNameSignature(tableCellWordField.Name)
                                    ? JsonConvert.SerializeObject(new
                                        {Value = tableCellWordField.Value, Signature = tableCellWordField.DigitalSignature, fio = tableCellWordField.FullNameShorten})
                                    : tableCellWordField.Value))
                    ).ToList();

                // The "row" key and the error flags use the list position as the row number. They
                // match the stored Row only while rows are numbered from 0 with no gaps.
                int index = 0;
                foreach (var row in values)
                {
                    var viewModel = viewModels.FirstOrDefault(t => t.Row == index);
                    row.Add("IsMarkAsError", viewModel?.IsMarkAsError ?? false);
                    row.Add("ErrorReasonRow", viewModel?.ErrorReasonRow);
                    // Rows marked as errors come back with isSelectable false.
                    row.Add("isSelectable", !(viewModel?.IsMarkAsError ?? false));
                    row.Add("row", index);
                    index++;
                }

                return new OkObjectResult(values);
            }
        }

        /// <summary>
        /// Returns the cells of one physical row, ordered by field number. Signature cells are sent
        /// with empty Value and DigitalSignature, so signatures are never returned by this call.
        /// </summary>
        [HttpGet]
        [Route("GetTableRowFields")]
        public IActionResult GetTableRowFields(Guid journalId, Guid sectionId, int row)
        {
            var journal = _journalService.Find(journalId);
            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                var fieldValueService = new FieldValueService(unitOfWork);
                var dbValues = (from f in fieldValueService.All().OrderBy(t => t.Field.Number)
                        .Where(t => t.Field.PartType == PartType.TablePart && t.Field.SectionId == sectionId && t.Row == row)
                    select f).ToList();

                // The blanking happens on the loaded entities before mapping; only the mapped
                // copies are returned.
                foreach (var fieldValueData in dbValues.Where(f => WordHelper.IsFieldNameSignature(f.Field.Name)))
                {
                    fieldValueData.Value = string.Empty;
                    fieldValueData.DigitalSignature = string.Empty;
                }

                var fieldValues = Mapper.Map<List<FieldValueViewModel>>(dbValues);
                return new OkObjectResult(fieldValues);
            }
        }

        /// <summary>
        /// Returns one logical record for viewing. The given row is only used to find that record's
        /// UniqRowId; all physical rows sharing it are then merged field by field. The row must
        /// exist, because the lookup below dereferences its result.
        /// </summary>
        [HttpGet]
        [Route("GetTableRowFieldsForView")]
        public IActionResult GetTableRowFieldsForView(Guid journalId, Guid sectionId, int row)
        {
            var journal = _journalService.Find(journalId);
            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                var fieldValueService = new FieldValueService(unitOfWork);

                var headerEntry = fieldValueService.All().FirstOrDefault(t =>
                    t.Field.PartType == PartType.TablePart && t.Field.SectionId == sectionId && t.Row == row);

                // The sort by field Number, then Row, runs before GroupBy, which keeps first-seen
                // order. Groups therefore follow field order, and each group's cells follow Row
                // order.
                var query = fieldValueService.All().Where(t =>
                        t.Field.PartType == PartType.TablePart && t.Field.SectionId == sectionId &&
                        t.UniqRowId == headerEntry.UniqRowId).OrderBy(t => t.Field.Number).ThenBy(fv => fv.Row)
                    .ToList()
                    .GroupBy(fv => fv.FieldId);


                // A value split over rows is rebuilt by concatenating LastValue in Row order. For
                // example, "abc" on row 7 and "def" on row 8 give "abcdef". The other properties
                // come from the first physical row.
                var fieldValues = query.Select(g => new FieldValueViewModel
                {
                    Row = g.First().Row,
                    Value = string.Join("", g.Select(v => v.LastValue)),
                    Name = g.First().Field.Name,
                    FieldId = g.First().FieldId,
                    DigitalSignature = g.First().DigitalSignature,
                    FullName = g.First().FullName
                }).ToList();

                // Sets IsSignAccess on each signature field by comparing the stored hash with one
                // recomputed from the merged values.
                CheckSignFields(fieldValues);

                return new OkObjectResult(fieldValues);
            }
        }

        /// <summary>
        /// Signs one record. All non-signature values are concatenated in list order. For each
        /// signature field, the Md5 of that text plus the signature value is taken, and entries of
        /// the form "FieldId,hash;" are built. The full entry string is then stored in every
        /// non-signature field's DigitalSignature.
        /// </summary>
        private void SignFields(IEnumerable<FieldValue> fields)
        {
            var fieldsForCalc = fields.Where(f => !WordHelper.IsFieldNameSignature(f.Field.Name));
            var signField = fields.Where(f => WordHelper.IsFieldNameSignature(f.Field.Name));
            // Records with no signature field are left as they are, and existing DigitalSignature
            // values on other fields are not touched.
            if (signField == null || !signField.Any()) return;

            var strForCalc = string.Join(string.Empty, fieldsForCalc.Select(f => f.Value));
            var correctSigFieldEntries = new StringBuilder();
            foreach (var sigField in signField)
            {
                // The signed value is DigitalSignature when it is not blank, else Value, else an
                // empty string. For cells "x" and "y" and a signature "s", the hash is Md5("xys").
                var signValue = string.IsNullOrWhiteSpace(sigField.DigitalSignature)
                    ? (string.IsNullOrWhiteSpace(sigField.Value) ? string.Empty : sigField.Value)
                    : sigField.DigitalSignature;
                var hash = (strForCalc + signValue).Md5();

                correctSigFieldEntries.Append(sigField.FieldId.ToString());
                correctSigFieldEntries.Append(',');
                correctSigFieldEntries.Append(hash);
                correctSigFieldEntries.Append(';');
            }

            var entry = correctSigFieldEntries.ToString();
            foreach (var field in fieldsForCalc)
            {
                // Only non-signature fields receive the entry string. The signature fields keep
                // their own DigitalSignature, which the check recomputes from.
                field.DigitalSignature = entry;
            }
        }

        /// <summary>
        /// Checks the hashes written by SignFields. The entry string is read from the first
        /// non-signature field that has a DigitalSignature, then split into a FieldId-to-hash map.
        /// The hash is recomputed for each signature field from the current values.
        /// </summary>
        private void CheckSignFields(IEnumerable<FieldValueViewModel> fields)
        {
            var fieldsForCalc = fields.Where(f => !WordHelper.IsFieldNameSignature(f.Name));
            var signField = fields.Where(f => WordHelper.IsFieldNameSignature(f.Name));
            if (signField == null || !signField.Any()) return;

            var strForCalc = string.Join(string.Empty, fieldsForCalc.Select(f => f.Value));
            var correctSigFieldEntry = fieldsForCalc.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.DigitalSignature));
            // A record saved with no entry string leaves IsSignAccess unset on every signature
            // field.
            if (correctSigFieldEntry == null) return;

            var correctFieldEntries = correctSigFieldEntry.DigitalSignature.Split(';', StringSplitOptions.RemoveEmptyEntries);

            // Each entry must contain a comma, or bits[1] throws. An id that does not parse
            // becomes Guid.Empty, and two such entries, or any repeated id, make ToDictionary
            // throw.
            var correctEntries = correctFieldEntries.Select(d => d.Split(','))
                .ToDictionary(bits => Guid.TryParse(bits[0], out var t) ? t : Guid.Empty, bits => bits[1]);

            foreach (var field in signField)
            {
                var value = string.IsNullOrWhiteSpace(field.DigitalSignature)
                    ? (string.IsNullOrWhiteSpace(field.Value) ? string.Empty : field.Value)
                    : field.DigitalSignature;

                var entry = correctEntries.FirstOrDefault(d => d.Key == field.FieldId);
                // A signature field with no matching entry, or an empty stored hash, is skipped
                // and keeps its current IsSignAccess.
                if (entry.Key.Equals(Guid.Empty) || string.IsNullOrWhiteSpace(entry.Value)) continue;

                var hash = (strForCalc + value).Md5();
                // Access is granted only when the recomputed hash is identical to the stored one.
                // Any change to a non-signature value or to the signature breaks the match.
                field.IsSignAccess = entry.Value.Equals(hash);
            }
        }

        /// <summary>
        /// Marks a whole logical record as erroneous. The given row finds one cell, and its
        /// UniqRowId selects every physical row of the record. The change is written to the local
        /// database and then, when reachable, to the central one.
        /// </summary>
        [HttpPost]
        [Route("MarkAsError")]
        public IActionResult MarkAsError([FromBody] MarkAsError markAsError)
        {
            var journal = _journalService.Find(markAsError.JournalId);
            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                // Works directly on both EF contexts of the field-value repository instead of
                // going through FieldValueService.
                var centralDbcontext = unitOfWork.FieldValueRepository.CentralDbcontext;
                var localDbContext = unitOfWork.FieldValueRepository.LocalDbContext;
                var value = localDbContext.FieldValues.FirstOrDefault(t =>
                    t.Field.PartType == PartType.TablePart && t.Field.SectionId == markAsError.SectionId && t.Row == markAsError.Row);
                var dbValues = localDbContext.FieldValues.Where(t =>
                    t.Field.PartType == PartType.TablePart && t.Field.SectionId == markAsError.SectionId &&
                    t.UniqRowId == value.UniqRowId).ToList();
                foreach (var dbValue in dbValues)
                {
                    dbValue.IsMarkAsError = true;
                    dbValue.ErrorReasonRow = markAsError.ErrorReasonRow;
                    // Marking a record as an error also removes its signatures: Value,
                    // DigitalSignature and FullName of each signature cell are cleared.
                    if (WordHelper.IsFieldNameSignature(dbValue.Field.Name))
                    {
                        dbValue.Value = null;
                        dbValue.DigitalSignature = null;
                        dbValue.FullName = null;
                    }

                    localDbContext.FieldValues.Update(dbValue);
                }

                // The local save comes first, so an offline client still keeps the mark. The
                // central save is attempted only when the unit of work reports the central
                // database as accessible.
                localDbContext.SaveChanges();
                if (unitOfWork.IsCentralDatabaseAccessible())
                {
                    foreach (var dbValue in dbValues)
                    {
                        // The entities loaded from the local context are attached to the central
                        // context with Update, so their current state is written there as it is.
                        centralDbcontext.FieldValues.Update(dbValue);
                    }

                    centralDbcontext.SaveChanges();
                }
            }

            return new OkObjectResult(new
            {
                AlertType = "success", Message = $"Запись помечена как ошибочная!"
            });
        }

        /// <summary>
        /// Builds the file for one section's header part or table part. A numbered-and-laced
        /// section with an uploaded scan returns the scan file itself and sets the out flag. For
        /// spread templates, the table part may come back directly as PDF.
        /// </summary>
        [NonAction]
        private FileContentResult GetSectionPart(Guid journalId, Guid sectionId, bool isTablePart, out bool isNumberedAndLaced)
        {
            isNumberedAndLaced = false;
            var journal = _journalService.Find(journalId);

            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                _sectionService = new SectionService(unitOfWork);
                _fieldService = new FieldService(unitOfWork);

                var fieldValueService = new FieldValueService(unitOfWork);
                var section = _sectionService.Find(sectionId);
                // The scan is used only when this section is flagged as numbered-and-laced and the
                // journal has a ScanFileName set by ImportScan.
                if (section.IsNumberedAndLaced && !string.IsNullOrWhiteSpace(journal.ScanFileName))
                {
                    isNumberedAndLaced = true;
                    var path = GetJournalScanFilePath(journal);
                    if (!System.IO.File.Exists(path))
                    {
                        throw new BusinessLogicException("Отсутствует файл скана служебной секции. Попробуйте открыть журнал заново.");
                    }

                    return File(System.IO.File.ReadAllBytes(path), "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                        journal.ScanFileName);
                }


                var templatePath = GetTemplateFilePath(journal.Template);
                // Makes sure the template exists in the local templates folder before WordHelper
                // opens it.
                CopyTemplateFileFromUncDirectory(templatePath, journal);

                using (var stream = new MemoryStream())
                {
                    // The helper's return value is disposed straight away. From here on, the
                    // stream is what the fill steps and the response work with.
                    WordHelper.GetSectionPart(templatePath, stream, section.Name, isTablePart).Dispose();
                    if (isTablePart)
                    {
                        var tableCells =
                            fieldValueService.All().Where(t => t.Field.PartType == PartType.TablePart && t.Field.SectionId == sectionId)
                                .OrderBy(t => t.Row).ToList();
                        // Table cells are passed in Row order together with the section's
                        // PageSize. A non-empty return path is used only for spread templates.
                        var pdfPath = WordHelper.FillTable(stream, Mapper.Map<List<FieldValueViewModel>>(tableCells), section.PageSize,
                            journal.Template.IsSpread, section.Name);
                        if (journal.Template.IsSpread && !string.IsNullOrEmpty(pdfPath))
                        {
                            return new FileContentResult(System.IO.File.ReadAllBytes(pdfPath), "application/pdf");
                        }
                    }
                    else
                    {
                        // Header fields are filled from the section's header Field rows, not from
                        // FieldValue rows.
                        var fields = _fieldService.All().Where(t => t.PartType == PartType.Header && t.SectionId == sectionId).ToList();
                        WordHelper.FillFields(stream, Mapper.Map<List<CustomDocumentPropertyViewModel>>(fields), _settingService.GetSignatureImageWidth(),
                            _settingService.GetSignatureImageHeight());
                    }

                    var fileName = $"{section.Name}{(isTablePart ? " табличная часть" : " заголовочная часть ")} журнала №{journal.PartNumber}.docm";
                    return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
                }
            }
        }

        [HttpGet]
        [Route("GetSectionPartDocxFile")]
        public IActionResult GetSectionPartDocxFile(Guid journalId, Guid sectionId, bool isTablePart)
        {
            // Discards the scan flag; the file is returned as GetSectionPart built it.
            return GetSectionPart(journalId, sectionId, isTablePart, out _);
        }
        
        /// <summary>
        /// Converts the section file to PDF on the server with Word. Output that is already PDF,
        /// from a spread table part, is returned unchanged.
        /// </summary>
        [HttpGet]
        [Route("GetSectionPartPdfFile")]
        public IActionResult GetSectionPartPdfFile(Guid journalId, Guid sectionId, bool isTablePart)
        {
            if (WordHelper.IsWordInstalled())
            {
                var result = GetSectionPart(journalId, sectionId, isTablePart, out var isNumberedAndLaced);
                if (result.ContentType == "application/pdf")
                {
                    return result;
                }

                var docxContent = result.FileContents;
                // The bytes are written to a temp file because the converter takes a path. The
                // extension hint is ".docx" for a scan file and ".docm" otherwise.
                var tempFileName = Path.GetTempFileName();
                using (var fileStream = System.IO.File.OpenWrite(tempFileName))
                {
                    fileStream.Write(docxContent, 0, docxContent.Length);
                    fileStream.Close();
                }
                var pdfPath = DocumentProcessing.ConvertDocxToPdf(tempFileName, true, isNumberedAndLaced ? ".docx" : ".docm");
                // DeleteOnClose removes the converted PDF once the response stream is closed.
                return new FileStreamResult(new FileStream(pdfPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose), "application/pdf");
            }

            throw new Exception("Не установлен Word!");
        }

        /// <summary>
        /// Builds the whole journal. Spread templates go to GetSpreadJournal, which returns a PDF.
        /// Any other template is cloned, filled with every header field and every section table,
        /// and has its service section replaced by the scan when one applies.
        /// </summary>
        [NonAction]
        private FileContentResult GetJournal(Journal journal)
        {
            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                var fieldValueService = new FieldValueService(unitOfWork);

                _fieldService = new FieldService(unitOfWork);

                // Unlike GetSectionPart, the local template path is built here from the templates
                // folder, the TemplateId and the template's FileNameHash.
                var templateDirectory = Path.Combine(_globalOptions.GetTemplatesFolderPath(), journal.TemplateId.ToString());
                var templatePath = Path.Combine(templateDirectory, journal.Template.FileNameHash);
                CopyTemplateFileFromUncDirectory(templatePath, journal);
                if (journal.Template.IsSpread)
                {
                    return GetSpreadJournal(journal, templatePath);
                }

                using (var stream = new MemoryStream())
                {
                    WordHelper.CloneDocumentToStream(templatePath, stream, false).Dispose();
                    var fields = _fieldService.All().Where(t => t.PartType == PartType.Header).ToList();
                    WordHelper.FillFields(stream, Mapper.Map<List<CustomDocumentPropertyViewModel>>(fields), _settingService.GetSignatureImageWidth(),
                        _settingService.GetSignatureImageHeight());

                    // Table cells are grouped by section name and kept in Row order, giving
                    // FillTables one cell list per section.
                    var tables = (from x in fieldValueService.All().OrderBy(t => t.Row)
                                .Where(t => t.Field.PartType == PartType.TablePart)
                            .ToList()
                        group x by x.Field.Section.Name
                        into groups
                        select groups)
                        .ToDictionary(x => x.Key, x => Mapper.Map<List<FieldValueViewModel>>(x.ToList()));
                    // The page size of each section comes from the first cell's section. A section
                    // whose lookup yields nothing gets 0.
                    var sectionsOnPage = (from x in fieldValueService.All().Where(t => t.Field.PartType == PartType.TablePart).OrderBy(t => t.Row)
                            .ToList()
                        group x by x.Field.Section.Name
                        into groups
                        select groups)
                        .ToDictionary(x => x.Key, x => x.FirstOrDefault()?.Field?.Section?.PageSize ?? 0);

                    WordHelper.FillTables(stream, tables, sectionsOnPage, false, "");

                    // The scan replaces the numbered-and-laced section only when the template is
                    // flagged at creation and a scan file has been imported.
                    if (journal.Template.IsNumberedAndLaced && !string.IsNullOrWhiteSpace(journal.ScanFileName))
                    {
                        WordHelper.ReplaceIsNumberedAndLacedWithScan(stream, GetJournalScanFilePath(journal), _globalOptions);
                    }

                    var fileName = $"Журнал шаблона {journal.Template.Name} №{journal.PartNumber}.docm";
                    return File(stream.ToArray(), "application/vnd.openxmlformats-officedocument.wordprocessingml.document", fileName);
                }
            }
        }


        /// <summary>
        /// Prints a spread template as one PDF. The template is split into per-section files in a
        /// "Sections" folder next to it. Each section is converted to PDF and appended in turn to
        /// one temp PDF, which is then returned.
        /// </summary>
        [NonAction]
        private FileContentResult GetSpreadJournal(Journal journal, string templatePath)
        {
            var sectionsPath = DirectoryExtension.GetOrCreateDirectory(Path.Combine(Path.GetDirectoryName(templatePath), "Sections"));
            using (var unitOfWork = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                _sectionService = new SectionService(unitOfWork);
                var sections = _sectionService.All();
                var fieldValueService = new FieldValueService(unitOfWork);

                using (var document = WordprocessingDocument.Open(templatePath, true))
                {
                    // The template is opened writable only so the helper can write the section
                    // files; each section is then read back by its name.
                    WordHelper.SaveSectionsDocuments(document, sectionsPath);
                    var pdf = Path.GetTempFileName();
                    // isFirst tells AppendPdf that the next piece starts the output file. It turns
                    // false after the first append of any kind.
                    var isFirst = true;

                    foreach (var section in sections)
                    {
                        var sectionPath = Path.Combine(sectionsPath, section.Name + ".docm");
                        // A section from the database without a matching file in the Sections
                        // folder stops the whole print with an error.
                        if (!System.IO.File.Exists(sectionPath))
                        {
                            throw new BusinessLogicException("Ошибка печати в разворот. Файл pdf секции отсутсвует. Обратитесь к администратору.");
                        }

                        using (var stream = new MemoryStream())
                        {
                            WordHelper.CloneDocumentToStream(sectionPath, stream, false).Dispose();
                            var sectionName = Path.GetFileName(sectionPath).Replace(".docm", "");

                            // The numbered-and-laced section with a scan is converted on its own,
                            // appended, and the normal header and table steps are skipped for it.
                            if (sectionName == _globalOptions.IsNumberedAndLaced.SectionName)
                            {
                                if (journal.Template.IsNumberedAndLaced && !string.IsNullOrWhiteSpace(journal.ScanFileName))
                                {
                                    WordHelper.ReplaceIsNumberedAndLacedWithScan(stream, GetJournalScanFilePath(journal), _globalOptions);
                                    var docxPath = Path.GetTempFileName();
                                    var fileStream = System.IO.File.OpenWrite(docxPath);
                                    fileStream.Write(stream.ToArray(), 0, stream.ToArray().Length);
                                    fileStream.Close();
                                    var sectionPdf = DocumentProcessing.ConvertDocxToPdf(docxPath, true, ".docm");
                                    PdfHelper.AppendPdf(pdf, sectionPdf, isFirst, false);
                                    isFirst = false;
                                    continue;
                                }
                            }

                            var fieldValues = fieldValueService.All()
                                .Where(t => t.Field.PartType == PartType.Header && t.Field.Section.Name == sectionName).ToList();
                            // Header values are written into the section file on disk, which is
                            // the file converted below when the table helper returns no PDF.
                            WordHelper.FillFields(sectionPath, Mapper.Map<List<CustomDocumentPropertyViewModel>>(fieldValues));
                            var cellValues = fieldValueService.All()
                                .Where(t => t.Field.PartType == PartType.TablePart && t.Field.Section.Name == sectionName).OrderBy(t => t.Row)
                                .ToList();

                            var tablePdf = WordHelper.FillTable(stream, Mapper.Map<List<FieldValueViewModel>>(cellValues), section.PageSize, true,
                                sectionName);
                            var isTablePdf = false;
                            // An empty result from FillTable means no separate table PDF was made,
                            // so the whole filled section file is converted instead.
                            if (string.IsNullOrEmpty(tablePdf))
                            {
                                tablePdf = DocumentProcessing.ConvertDocxToPdf(sectionPath, true, ".docm");
                            }
                            else
                            {
                                isTablePdf = true;
                                // When FillTable made a table PDF, the section's header part is
                                // converted on its own and appended first, so the header pages
                                // come before the table pages.
                                using (var firstPartStream = new MemoryStream())
                                {
                                    WordHelper.GetSectionPart(sectionPath, firstPartStream, sectionName, false).Dispose();
                                    var firstPartDocxPath = Path.GetTempFileName();
                                    var fileStream = System.IO.File.OpenWrite(firstPartDocxPath);
                                    fileStream.Write(firstPartStream.ToArray(), 0, firstPartStream.ToArray().Length);
                                    fileStream.Close();
                                    var part1Pdf = DocumentProcessing.ConvertDocxToPdf(firstPartDocxPath, true, ".docm");
                                    PdfHelper.AppendPdf(pdf, part1Pdf, isFirst, false);
                                    isFirst = false;
                                }
                            }

                            // isTablePdf tells AppendPdf whether this piece is the table PDF made
                            // by FillTable or a whole converted section.
                            PdfHelper.AppendPdf(pdf, tablePdf, isFirst, isTablePdf);
                            isFirst = false;
                        }
                    }

                    return new FileContentResult(System.IO.File.ReadAllBytes(pdf), "application/pdf");
                }
            }
        }

        [HttpGet]
        [Route("GetDocxFile")]
        public IActionResult GetDocxFile(Guid journalId)
        {
            // Returns the journal document, which is a PDF for spread templates as built by
            // GetJournal.
            var journal = _journalService.Find(journalId);
            return GetJournal(journal);
        }

        /// <summary>
        /// Whole-journal PDF. Spread templates already come back as PDF from GetJournal; other
        /// journals are written to a temp file and converted with Word.
        /// </summary>
        [HttpGet]
        [Route("GetPdfFile")]
        public IActionResult GetPdfFile(Guid journalId)
        {
            if (WordHelper.IsWordInstalled())
            {
                var journal = _journalService.Find(journalId);
                var result = GetJournal(journal);
                if (journal.Template.IsSpread)
                {
                    return result;
                }

                var docxContent = result.FileContents;
                var tempFileName = Path.GetTempFileName();
                using (var fileStream = System.IO.File.OpenWrite(tempFileName))
                {
                    fileStream.Write(docxContent, 0, docxContent.Length);
                    fileStream.Close();
                }

                var pdfPath = DocumentProcessing.ConvertDocxToPdf(tempFileName, true, ".docm");
                // PhysicalFileResult streams the converted file from its path and does not delete
                // it afterwards.
                return new PhysicalFileResult(pdfPath, "application/pdf");
            }

            throw new Exception("Не установлен Word!");
        }

        /// <summary>
        /// Saves journal properties from the client. An archived journal is rejected, because
        /// another user has closed it in the meantime.
        /// </summary>
        [HttpPost]
        public IActionResult Post([FromBody] JournalViewModel journalViewModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var journal = _journalService.Find(journalViewModel.Id);
            var journalPost = Mapper.Map<Journal>(journalViewModel);
            if (journal.IsArchive)
            {
                throw new BusinessLogicException("Журнал уже закрыт другим пользователем. Перейдите на список журналов и откройте новую часть журнала.");
            }

            if (journalViewModel.Id != null)
            {
                // Existing journals are updated by mapping the view model onto the loaded entity,
                // not by saving the mapped copy made above.
                _journalService.Update(_journalService.Update(Mapper.Map(journalViewModel, journal)));
            }
            else
            {
                _journalService.Add(journalPost);
            }

            return new OkObjectResult("Сохранение прошло успешно");
        }

        /// <summary>
        /// Closes a journal online, and when the template still has licenses, opens the next part
        /// with the header formulas carried over. The close runs under a distributed lock, and the
        /// journal is synchronised first so the archive check sees central state.
        /// </summary>
        [HttpGet]
        [Route("Close/{id}/{message?}")]
        public IActionResult Close(Guid id, string message)
        {
            try
            {
                // Closing needs the central database, because the new part and the lock both live
                // there.
                if (!_journalService.IsCentralDatabaseAccessable())
                {
                    throw new BusinessLogicException("Запрещено закрывать журнал в режиме оффлайн.");
                }

                using (var lockHandle = GetLocks())
                {
                    if (lockHandle != null)
                    {
                        Logger.Log(LogLevel.Info, $"[Close] Закрытие журнала: [Id] - '{id}' сообщение {message}.");
                        // Synchronising before the read makes IsArchive reflect a close done by
                        // another client.
                        _journalService.Synchronize(id, _globalOptions.GetTemplatesFolderPath());
                        var entity = _journalService.Find(id);
                        if (entity.IsArchive)
                        {
                            throw new BusinessLogicException("Журнал уже закрыт другим пользователем.");
                        }

                        // The copy is taken before Close, so newEntity keeps the journal's state
                        // from before archiving and becomes the source for the next part.
                        var newEntity = Mapper.Map<Journal, Journal>(entity);
                        _journalService.Close(entity);
                        var journal = GetJournalLicenses(Mapper.Map<JournalViewModel>(entity));
                        if (journal.Licenses.Any())
                        {
                            // The closing user is added to the new part's users if missing, so
                            // they can open the journal they just created.
                            if (newEntity.UserJournals.All(uj => uj.UserId != UserId))
                            {
                                newEntity.UserJournals.Add(new UserJournal() {UserId = UserId});
                            }

                            _journalService.CreateCopy(newEntity);
                            CopySections(entity, newEntity);
                        }

                        // Runs after the optional copy, so the new part's sections reach the
                        // central database.
                        _journalService.Synchronize(newEntity.Id, _globalOptions.GetTemplatesFolderPath());
                    }
                    else
                    {
                        throw new BusinessLogicException("Журнал закрывается другим пользователем.");
                    }
                }
            }
            catch (BusinessLogicException e)
            {
                // Business errors go back to the client with their own message. Any other error is
                // wrapped in the generic close error.
                throw e;
            }
            catch (Exception e)
            {
                throw new Exception("Ошибка закрытия журнала!", e);
            }

            // The optional message from the route is prefixed to the success text.
            var response = message + " Журнал успешно закрыт!";
            Logger.Log(LogLevel.Info, $"[Close] Закрытие журнала, результат: {response}.");
            return new OkObjectResult(new {AlertType = "success", Message = response, CloseJournal = true});
        }

        /// <summary>
        /// Acquires the close lock named "MorbookJournalCloseLock". It uses SqlDistributedLock when
        /// the central database is SQL Server, and otherwise a file lock in the UNC directory. The
        /// loop keeps trying until the lock has been taken three times in a row, and returns the
        /// third handle still held.
        /// </summary>
        private IDistributedSynchronizationHandle GetLocks()
        {
            var uncPath = _settingService.GetUncPath();
            var databaseConfiguration = DbConfigurationManager.GetCentralCommonDbConfiguration(uncPath);
            Logger.Log(LogLevel.Info, $"[GetLocks] Создание лока: [path] - '{uncPath}'.");
            var path = new DirectoryInfo(uncPath);
            IDistributedLock @lock = databaseConfiguration.Type == DatabaseType.SqlServer
                ? new SqlDistributedLock("MorbookJournalCloseLock", databaseConfiguration.ConnectionString)
                : new FileDistributedLock(path, "MorbookJournalCloseLock");
            Logger.Log(LogLevel.Info, $"[GetLocks] Лок создан: [lock] - '{@lock}'.");
            var tryCount = 0;
            var maxTryCount = 3;
            IDistributedSynchronizationHandle lockObject = null;
            var random = new Random();
            while (tryCount < maxTryCount)
            {
                // TryAcquire returns null at once when another holder has the lock. It does not
                // wait.
                lockObject = @lock.TryAcquire();
                if (lockObject != null)
                {
                    Logger.Log(LogLevel.Info, $"[GetLocks] Получение handler: '{lockObject}'.");
                    tryCount++;
                }
                else
                {
                    // One failed attempt resets the count, so the three successes must be
                    // consecutive.
                    Logger.Log(LogLevel.Info, $"[GetLocks] Сброс tryCount: '{lockObject}'.");
                    tryCount = 0;
                }

                // Every successful handle except the third is released before the next attempt.
                if (tryCount < maxTryCount)
                {
                    lockObject?.Dispose();
                }

                // Each attempt, including the last, is followed by a random pause of 100 to 299
                // ms.
                Thread.Sleep(random.Next(100, 300));
            }

            return lockObject;
        }

        /// <summary>
        /// Copies section structure from one journal's database into another's. Table-part values
        /// are dropped. Header values are kept only for fields whose Value starts with '=' and are
        /// marked unsynced so they are pushed later.
        /// </summary>
        private void CopySections(Journal journal, Journal newJournal)
        {
            using (var unitOfWorkFrom = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
            {
                _sectionService = new SectionService(unitOfWorkFrom);
                // Sections are loaded with their fields and the fields' values, so everything
                // copied below is present in memory.
                var sections = _sectionService.All().Include(s => s.Fields).ThenInclude(z => z.Values);
                using (var unitOfWorkTo = new JournalUnitOfWork(newJournal.TemplateId, newJournal.DbFileNameHash,
                    _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPath()))
                {
                    _sectionService = new SectionService(unitOfWorkTo);
                    foreach (var section in sections)
                    {
                        foreach (var field in section.Fields)
                        {
                            // A null Value gives null from the conditional operator, and ?? turns
                            // it into true, so the values are dropped. For example, a header field
                            // with Value "=SUM" keeps its values, while one with "text" or null
                            // loses them.
                            if (field.PartType == PartType.TablePart || (!field.Value?.StartsWith('=') ?? true))
                            {
                                field.Values = null;
                            }
                            else
                            {
                                foreach (var fieldValue in field.Values)
                                {
                                    fieldValue.IsSynced = false;
                                }
                            }
                        }

                        // Each section is added through a SectionService bound to the target
                        // journal's unit of work, together with its fields and remaining values.
                        _sectionService.Add(section);
                    }
                }
            }
        }

        /// <summary>
        /// Offline, this returns 200 with no body and no synchronisation is done.
        /// </summary>
        [HttpGet]
        [Route("Synchronize/{id}")]
        public IActionResult Synchronize(Guid id)
        {
            if (_journalService.IsCentralDatabaseAccessable())
            {
                return new OkObjectResult(Sync(id));
            }
            else
                return Ok();
        }

        /// <summary>
        /// Synchronises a journal inside a transaction with a 240-second timeout. When
        /// synchronisation reports CloseJournal, both the journal named in the report and the
        /// current one are archived if still open. A next part is created from the reported
        /// journal's pre-close state when its template still has licenses.
        /// </summary>
        private JournalSynchronization Sync(Guid id)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            Logger.Log(LogLevel.Info, $"[Synchronize] Начало синхронизации записей журнала. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
            using (var transaction = new CommittableTransaction(TimeSpan.FromSeconds(240)))
            {
                // BeginTransaction and EndTransaction on the journal service bracket all the work,
                // and the commit follows EndTransaction.
                _journalService.BeginTransaction();
                var synchronization = _journalService.Synchronize(id, _globalOptions.GetTemplatesFolderPath());

                if (synchronization.SynchronizationStatus == SynchronizationStatus.CloseJournal)
                {
                    synchronization.CanClose = true;
                    var closedJournal = _journalService.Find(synchronization.ClosedJournalGuid);
                    // The copy is made before Close, so the new part is built from the journal as
                    // it was before archiving.
                    var newEntity = Mapper.Map<Journal, Journal>(closedJournal);
                    if (!closedJournal.IsArchive)
                    {

                        Logger.Log(LogLevel.Info,
                            $"Закрытие последнего центрального журнала с id: {synchronization.ClosedJournalGuid}. \'{closedJournal?.Template?.Name} {(string.IsNullOrEmpty(closedJournal?.Subtype) ? "" : "подтип " + closedJournal.Subtype)} №{closedJournal?.PartNumber}\' [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
                        _journalService.Close(closedJournal);
                    }

                    var currentJournal = _journalService.Find(id);
                    if (!currentJournal.IsArchive)
                    {
                        Logger.Log(LogLevel.Info,
                            $"Закрытие текущего центрального журнала с id: {id}. \'{currentJournal?.Template?.Name} {(string.IsNullOrEmpty(currentJournal?.Subtype) ? "" : "подтип " + currentJournal.Subtype)} №{currentJournal?.PartNumber}\' [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
                        _journalService.Close(currentJournal);
                    }

                    var journal = GetJournalLicenses(Mapper.Map<JournalViewModel>(closedJournal));
                    if (journal.Licenses.Any())
                    {
                        if (newEntity.UserJournals.All(uj => uj.UserId != UserId))
                        {
                            newEntity.UserJournals.Add(new UserJournal() {UserId = UserId});
                        }

                        _journalService.CreateCopy(newEntity);

                        //Синхронизация двух пустых журналов
                        using (var newJournalUnitOfWork = new JournalUnitOfWork(newEntity.TemplateId, newEntity.DbFileNameHash,
                            _globalOptions.GetTemplatesFolderPath(), _settingService.GetUncPathToCentralDb()))
                        {
                            //Синхронизация секций  для корректного
                            var sectionService = new SectionService(newJournalUnitOfWork);
                            // The new part's sections, then its fields, are synchronised with the
                            // central database before CopySections adds content, with the unit of
                            // work built on the central UNC path.
                            sectionService.Synchronization();

                            //Синхронизация записей для корректного
                            var fieldService = new FieldService(newJournalUnitOfWork);
                            fieldService.Synchronization();
                        }

                        CopySections(closedJournal, newEntity);
                    }

                    // Runs whether or not a new part was created, so the archived state reaches
                    // the central database.
                    _journalService.Synchronize(synchronization.ClosedJournalGuid, _globalOptions.GetTemplatesFolderPath());
                }

                _journalService.EndTransaction();
                try
                {
                    // An aborted commit is only logged as a warning, and the synchronisation
                    // result is still returned to the caller.
                    transaction.Commit();
                }
                catch (TransactionAbortedException e1)
                {
                    stopwatch.Stop();
                    Logger.Log(LogLevel.Warn, $"[Synchronize] [TransactionAbortedException]({stopwatch.Elapsed:s\\.fff} sec) Синхронизация журнала: '{id}. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]", e1);
                }

                stopwatch.Stop();
                Logger.Log(LogLevel.Info, $"[Synchronize] ({stopwatch.Elapsed:s\\.fff} sec) Завершение синхронизации записей журнала. [UserID: {UserId}] [Version: {VersionHelper.BuildVersion}]");
                return synchronization;
            }
        }

        /// <summary>
        /// Attaches the scan of the service page. The page size is checked first, then the upload
        /// is stored in the journal directory under its uploaded file name. GetSectionPart and
        /// GetJournal later find it from the saved ScanFileName.
        /// </summary>
        [HttpPost]
        [Route("ImportScan/{id}")]
        public async Task<IActionResult> ImportScan(Guid id, IFormFile file)
        {
            WordHelper.CheckScanPagesSize(file);
            var journal = _journalService.Find(id);
            await SaveFormFileToDirectory(file, GetJournalDirectoryPath(journal));
            journal.ScanFileName = file.FileName;
            _journalService.Update(journal);
            _journalService.Synchronize(id, _globalOptions.GetTemplatesFolderPath());
            return new OkObjectResult(new {AlertType = "success", Message = "Скан журнала служебной страницы прикреплен!", FileName = file.FileName});
        }

        /// <summary>
        /// Opens the latest journal part for a template and subtype, or creates one. With no active
        /// license nothing is created. If a part with this subtype exists, its id is returned for
        /// the user to open. Otherwise a subtype is copied from the latest normal part, or a first
        /// journal is built from the template file.
        /// </summary>
        [HttpPost]
        [Route("CreateJournal")]
        public IActionResult CreateJournal([FromBody] CreateJournalViewModel createJournalViewModel)
        {
            if (!_licenseService.AllForTemplate(createJournalViewModel.TemplateId).Any())
            {
                throw new BusinessLogicException("У шаблона отсутствуют лицензии. Создания журнала невозможно.");
            }

            // A normal part has a null or empty Subtype. The part with the highest PartNumber is
            // taken as the latest.
            var lastNormalJournal = _journalService.All().Where(j => j.TemplateId == createJournalViewModel.TemplateId && (j.Subtype ?? "") == "")
                .OrderByDescending(t => t.PartNumber)
                .FirstOrDefault();
            // Subtype must not be null, because it is trimmed. An empty requested subtype matches
            // the normal parts.
            var lastJournal = _journalService.All().Where(t => t.TemplateId == createJournalViewModel.TemplateId && (t.Subtype ?? "") == createJournalViewModel.Subtype.Trim())
                .OrderByDescending(t => t.PartNumber)
                .FirstOrDefault();
            if (lastJournal != null)
            {
                // A user who is not linked to the existing part gets an error instead of its id.
                if (lastJournal.UserJournals.All(uj => uj.UserId != UserId))
                {
                    throw new BusinessLogicException($"Журнал <b>'{lastJournal?.Template?.Name} {(string.IsNullOrEmpty(lastJournal.Subtype) ? "" : "подтип " + lastJournal.Subtype)} №{lastJournal.PartNumber}'</b> уже существует в системе.\n                                                               У вас нет к нему доступа и вы не можете его закрыть. Обратитесь к администратору за доступом или создайте новый подтип журнала.");
                }

                return new OkObjectResult(new {ExistingJournal = true, JournalId = lastJournal.Id});
            }

            // A subtype is copied from the latest normal part only when one exists. With no normal
            // part, the template branch runs and creates the first journal with the given subtype.
            if (createJournalViewModel.IsSubtype && lastNormalJournal != null)
            {
                var newEntity = Mapper.Map<Journal, Journal>(lastNormalJournal);
                var journal = GetJournalLicenses(Mapper.Map<JournalViewModel>(lastNormalJournal));
                if (journal.Licenses.Any())
                {
                    if (lastNormalJournal.UserJournals.All(uj => uj.UserId != UserId))
                    {
                        newEntity.UserJournals.Add(new UserJournal() {UserId = UserId});
                    }

                    // The new subtype takes its sections and header formulas from the normal part
                    // through CopySections.
                    _journalService.CreateSubtype(newEntity, createJournalViewModel.Subtype.Trim());

                    CopySections(lastNormalJournal, newEntity);
                    _journalService.Synchronize(newEntity.Id, _globalOptions.GetTemplatesFolderPath());
                }
            }
            else
            {
                var template = _templateService.Find(createJournalViewModel.TemplateId);
                using (var document = WordprocessingDocument.Open(GetTemplateFilePath(template), true))
                {
                    WordHelper.ValidateTemplate(document, template.IsSpread);
                    var properties = WordHelper.GetCustomProperties(document);
                    var sections = WordHelper.GetSectionProperties(document, properties.ToList(), Mapper, _globalOptions, template.IsSpread);
                    // Section names must be unique, because sections are later matched by name,
                    // for example when printing spread journals.
                    if (sections.Count !=
                        sections.Select(t => t.Name)
                            .Distinct()
                            .Count())
                    {
                        throw new BusinessLogicException("Название секции должно быть уникальным.");
                    }

                    // Marks the template as numbered-and-laced when the configured service section
                    // exists with its three required fields. The helper also flags that section,
                    // and the flag is saved with it below.
                    template.IsNumberedAndLaced = IsNumberedAndLaced(sections, _globalOptions);
                    _templateService.Update(template);
                    var journal = _journalService.Create(template, createJournalViewModel.Subtype);
                    // Links the creator to the new journal so later access checks let them in.
                    _userService.SetJournalToUser(UserId, journal.Id);
                    using (var unitOfWork = new JournalUnitOfWork(template.Id, journal.DbFileNameHash, _globalOptions.GetTemplatesFolderPath(),
                        _settingService.GetUncPathToCentralDb()))
                    {
                        var sectionService = new SectionService(unitOfWork);
                        // The sections are stored twice: in the new journal's own database, and as
                        // TemplateSection rows in the shared template data used by GetSections and
                        // GetColumns.
                        SaveSections(sections, sectionService);
                        SaveSectionsForTemplate(sections, template.Id);
                        _journalService.Synchronize(journal.Id, _globalOptions.GetTemplatesFolderPath());
                    }
                }
            }

            return new OkObjectResult(new {AlertType = "success", Message = "Журнал создан"});
        }

        /// <summary>
        /// Adds each parsed section, with whatever it holds, to the journal database through the
        /// given service.
        /// </summary>
        private void SaveSections(List<Section> sections, SectionService sectionService)
        {
            foreach (var section in sections)
            {
                sectionService.Add(section);
            }
        }

        private void SaveSectionsForTemplate(List<Section> sections, Guid templateId)
        {
            foreach (var section in sections)
            {
                // Each section is mapped to a TemplateSection and tied to the template id before
                // being added.
                var actualSection = Mapper.Map<TemplateSection>(section);
                actualSection.TemplateId = templateId;
                _templateSectionService.Add(actualSection);
            }
        }

        /// <summary>
        /// Returns true only if the section named in the options exists, has exactly three fields,
        /// and contains each configured field name. A missing section returns false; a wrong field
        /// count throws.
        /// </summary>
        [NonAction]
        private bool IsNumberedAndLaced(List<Section> sections, GlobalOptions globalOptions)
        {
            var numberedAndLacedSection = sections.FirstOrDefault(s => s.Name == globalOptions.IsNumberedAndLaced.SectionName);
            var requiredFields = new List<string>
            {
                globalOptions.IsNumberedAndLaced.CreationDateTimeFieldName,
                globalOptions.IsNumberedAndLaced.CreatorFioFieldName,
                globalOptions.IsNumberedAndLaced.CreatorPositionFieldName
            };

            if (numberedAndLacedSection == null) return false;

            // The flag is set as soon as the section is found, before the field checks, so it
            // stays set even when a required field name is missing.
            numberedAndLacedSection.IsNumberedAndLaced = true;

            var fields = numberedAndLacedSection.Fields;
            if (fields.Count != 3)
            {
                // The error lists the three required field names from the options.
                throw new BusinessLogicException($"Cекция '{globalOptions.IsNumberedAndLaced.SectionName}' \n\t\t\t\t\t\t\t\t\t\t\t\t\t\t   должна состоять из 3-x полей: {string.Join(", ", requiredFields)}");
            }

            return requiredFields.All(requiredFieldName =>
                WordHelper.CheckSectionFieldExistence(fields, globalOptions.IsNumberedAndLaced.SectionName, requiredFieldName));
        }

        /// <summary>
        /// Ensures the template file exists at the local path. An existing file is left as it is.
        /// Otherwise the file is copied from the central UNC folder under TemplateId and
        /// FileNameHash. Failing that, it is written from the template's stored FileContent. If
        /// neither source exists, nothing is written.
        /// </summary>
        [NonAction]
        private void CopyTemplateFileFromUncDirectory(string destinationLocalPath, Journal journal)
        {
            if (!System.IO.File.Exists(destinationLocalPath))
            {
                var templatePath = Path.Combine(_settingService.GetUncPathToCentralDb(), journal.TemplateId.ToString(),
                    journal.Template.FileNameHash);

                if (System.IO.File.Exists(templatePath))
                {
                    System.IO.File.Copy(templatePath, destinationLocalPath);
                }
                else
                {
                    var template = _templateService.Find(journal.TemplateId);
                    if (template.FileContent != null)
                    {
                        System.IO.File.WriteAllBytes(destinationLocalPath, template.FileContent);
                    }
                }
            }
        }
    }
}
