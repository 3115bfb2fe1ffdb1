/*
 * Manages references tied to templates over an authorized HTTP API: listing, reading, saving and
 * deleting them, listing their columns and checking a value expression against their source. A
 * reference either points at an external table reached through ODBC, using a DSN or another
 * connection string built by IReferenceService, or, when its type is Journal, at a journal
 * section. For journal references, Guids are stored in the text fields TableName and SourceId.
 * Column and check requests take the inherited Sync lock. Journal checks open a JournalUnitOfWork
 * on the journal's database file and build field value and section services on it for the length
 * of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briletec.MorBook.Api.Models;
using Briletec.MorBook.Api.Options;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;
using Briletec.MorBook.Services.Journal;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Briletec.MorBook.Api.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    public class ReferencesController : BaseController<ReferencesController>
    {
        private readonly IReferenceService _referenceService;
        private readonly IOdbcService _odbcService;
        private readonly GlobalOptions _globalOptions;
        private readonly ISettingService _settingService;
        private readonly ITemplateFieldService _templateFieldService;
        private readonly IJournalService _journalService;

        public ReferencesController(IMapper mapper, GlobalOptions globalOptions, IJournalService journalService,
            IReferenceService referenceService, IOdbcService odbcService, ISettingService settingService,
            ITemplateFieldService templateFieldService) : base(mapper, globalOptions)
        {
            _journalService = journalService;
            _referenceService = referenceService;
            _odbcService = odbcService;
            _globalOptions = globalOptions;
            _settingService = settingService;
            _templateFieldService = templateFieldService;
        }

        [HttpGet("All/{templateId}")]
        public IActionResult All(Guid templateId)
        {
            // Filtering happens in memory after All() returns every reference.
            var templateReferences = _referenceService.All().Where(r => r.TemplateId == templateId).ToList();
            // Only DSN references are checked for existence: a DSN reference whose source name is
            // not registered is left out, while every other type is returned as stored.
            var references = templateReferences.Where(r => r.Type != ReferenceType.Dsn || _odbcService.DSNExists(r.SourceId))
                .ToList();
            return new OkObjectResult(Mapper.Map<List<Reference>, List<ReferenceViewModel>>(references));
        }

        [HttpGet("{id?}")]
        public IActionResult Get(Guid? id)
        {
            var reference = _referenceService.Find(id);
            return new OkObjectResult(Mapper.Map<ReferenceViewModel>(reference));
        }

        [HttpPost]
        public IActionResult Post([FromBody] ReferenceViewModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                var newReference = Mapper.Map<Reference>(model);
                // With an Id, the stored reference is loaded, overwritten by mapping the model
                // onto it, and saved; without an Id, the freshly mapped entity is added.
                if (model.Id.HasValue)
                {
                    _referenceService.Update(
                        _referenceService.Update(Mapper.Map(model, _referenceService.Find(model.Id)))
                    );
                }
                else
                {
                    _referenceService.Add(newReference);
                }

                return new OkObjectResult("Сохранение прошло успешно");
            }
            catch (Exception e)
            {
                // The details go to the log, and the caller gets only a generic message.
                Logger.Error(e, "Ошибка при сохранении справочника.");
                throw new BusinessLogicException("Ошибка при сохранении справочника.");
            }
        }

        [HttpGet("Columns/{referenceId}")]
        public IActionResult GetReferenceColumns(Guid referenceId)
        {
            lock (Sync)
            {
                var reference = _referenceService.Find(referenceId);

                // Non-journal references read their columns from the external table through ODBC,
                // using the connection string the service builds for the reference.
                if (reference.Type != ReferenceType.Journal)
                {
                    try
                    {
                        var connectionString = _referenceService.GetConnectionString(reference);
                        var result = _odbcService.GetColumns(new OdbcData
                        {
                            ConnectionString = connectionString,
                            TableName = reference.TableName
                        });
                        return new OkObjectResult(result);
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Ошибка при получении списка колонок.");
                        throw new BusinessLogicException("Ошибка при получении списка колонок.");
                    }
                }
                else
                {
                    // For journal references, TableName must hold a Guid, and the columns are the
                    // main-part template fields whose TemplateSectionId equals it.
                    if (Guid.TryParse(reference.TableName, out var templateId))
                    {
                        var columns = Mapper.Map<List<TemplateField>, List<TemplateFieldViewModel>>(_templateFieldService
                            .All().Where(j => j.TemplateSectionId == templateId && j.PartType == PartType.MainPart)
                            .ToList());
                        return new OkObjectResult(columns);
                    }
                    else
                    {
                        throw new BusinessLogicException("Неверный идентификатор справочника.");
                    }
                }
            }
        }

        [HttpPost("Check")]
        public IActionResult CheckExpression([FromBody] ReferenceViewModel model)
        {
            lock (Sync)
            {
                try
                {

                    var reference = Mapper.Map<Reference>(model);

                    // A request without TableName is treated as pointing at an already stored
                    // reference, which is loaded by Id and checked instead of the posted values.
                    if (string.IsNullOrEmpty(model.TableName))
                    {
                        reference = _referenceService.Find(model.Id);
                    }

                    if (reference.Type == ReferenceType.Journal) return CheckReferenceExpression(reference);

                    var connectionString = _referenceService.GetConnectionString(reference);
                    var result = false;

                    // DSN references go through CheckOdbcExpression, which also receives the
                    // reference itself; every other non-journal type uses CheckExpression with the
                    // connection data only.
                    if (reference.Type == ReferenceType.Dsn)
                    {
                        result = _odbcService.CheckOdbcExpression(new OdbcData
                        {
                            ConnectionString = connectionString,
                            TableName = reference.TableName,
                            KeyExpression = reference.Expression
                        }, reference);
                    }
                    else
                    {
                        result = _odbcService.CheckExpression(new OdbcData
                        {
                            ConnectionString = connectionString,
                            TableName = reference.TableName,
                            KeyExpression = reference.Expression
                        });
                    }

                    return new OkObjectResult(result);
                }
                catch (Exception e)
                {
                    // Any failure here, including the BusinessLogicException messages thrown by
                    // CheckReferenceExpression, is logged and reported to the caller with this
                    // single message.
                    Logger.Error(e, "Ошибка при проверке формата значения.");
                    throw new BusinessLogicException("Ошибка при проверке формата значения.");
                }
            }
        }

        /// <summary>
        /// Checks a journal reference's JournalExpression against the main-part fields of the
        /// section it names. SourceId must parse as the journal Guid and TableName as the section
        /// Guid, otherwise a BusinessLogicException is thrown.
        /// </summary>
        private IActionResult CheckReferenceExpression(Reference reference)
        {
            if (!Guid.TryParse(reference.SourceId, out var journalId))
            {
                throw new BusinessLogicException("В справочнике не корректная ссылка на журнал.");
            }

            var journal = _journalService.Find(journalId);

            // The unit of work is opened on the journal's own database, located by its template,
            // file name hash, templates folder and the UNC path from settings, and it is disposed
            // once the result is built.
            using (var unitOfWork =
                new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                    _globalOptions.GetTemplatesFolderPath(),
                    _settingService.GetUncPath()))
            {
                var fieldValueService = new FieldValueService(unitOfWork);
                var sectionService = new SectionService(unitOfWork);

                if (!Guid.TryParse(reference.TableName, out var sectionId))
                {
                    throw new BusinessLogicException("В справочнике не корректная ссылка на таблицу журнала.");
                }

                var section = sectionService.Find(sectionId);
                // A missing section triggers one synchronization of the journal with the templates
                // folder and a second lookup; no further retry follows.
                if (section == null)
                {
                    _journalService.Synchronize(journalId, _globalOptions.GetTemplatesFolderPath());
                    section = sectionService.Find(sectionId);
                }

                var journalfields = section.Fields.Where(t => t.PartType == PartType.MainPart).ToList();

                var result = fieldValueService.CheckExpression(journalfields, reference.JournalExpression);
                return new OkObjectResult(result);
            }
        }

        [HttpDelete("{id}")]
        public IActionResult Delete(Guid id)
        {
            _referenceService.Delete(id);
            return new OkObjectResult("Справочник успешно удален!");
        }
    }
}
