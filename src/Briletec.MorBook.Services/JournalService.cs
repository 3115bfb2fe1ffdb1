/*
 * Manages journal records and synchronizes each journal's field values between its own local
 * database file and the central database. The creation methods stamp new rows with a fresh id or a
 * fresh random ".db" file name. The user-setting writes proceed only while the central database is
 * reachable. Synchronize copies the scan file, runs section and then field schema sync on the
 * journal and on any higher-numbered part of the same series, and then calls
 * SynchronizeFieldValues. That method refreshes local copies from central, moves unsynced values
 * from an older part into the newest part, and pushes the newest part's unsynced rows to central
 * until a section's table part is full.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using Briletec.MorBook.Core;
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.Repositories.Journal;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Contracts.DTO;
using Briletec.MorBook.Services.Journal;
using Microsoft.EntityFrameworkCore;
using JournalEntity = Briletec.MorBook.Domain.Entities.Journal;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Journal rows themselves go through BaseService (BaseRepository, Add, Find, All). Each
    /// journal's field data is reached by opening a JournalUnitOfWork for one journal database file
    /// at a time.
    /// </summary>
    public class JournalService : BaseService<JournalEntity>, IJournalService
    {
        /// <summary>
        /// Supplies the UNC root passed to every JournalUnitOfWork opened here and used for the
        /// second copy of scan files.
        /// </summary>
        private readonly ISettingService _settingService;
        /// <summary>
        /// Backs the user-setting methods; their writes are saved through this service's own
        /// UnitOfWork.
        /// </summary>
        private readonly IJournalUserSettingService _journalUserSettingService;

        #region Constructors

        public JournalService(IUnitOfWork unitOfWork,
            ISettingService settingService,
            IJournalUserSettingService journalUserSettingService) : base(unitOfWork)
        {
            _settingService = settingService;
            _journalUserSettingService = journalUserSettingService;
        }

        #endregion

        #region methods

        /// <summary>
        /// Вызов управляемой транзакции для нескольких репозиториев
        /// </summary>
        public void BeginTransaction()
        {
            UnitOfWork.BeginTransaction();
        }

        /// <summary>
        /// Применение транзакции для нескольких репозиториев
        /// </summary>
        public void EndTransaction()
        {
            UnitOfWork.EndTransaction();
        }

        /// <summary>
        /// Получение журнала без трекинга объекта
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public JournalEntity FindAsNoTracking(Guid id)
        {
            // Returns null when no journal has this id. The entity is not tracked, so changes to
            // it are not saved unless it is passed to Update later.
            return BaseRepository.AllAsNoTracking().FirstOrDefault(j => j.Id == id);
        }

        /// <summary>
        /// Nothing is added when the central database is unreachable. The caller gets a
        /// BusinessLogicException instead, and the save happens only on the reachable path.
        /// </summary>
        public JournalUserSetting AddJournalUserSetting(JournalUserSetting entity)
        {
            if (IsCentralDatabaseAccessable())
            {
                var journalUserSetting = _journalUserSettingService.Add(entity);
                UnitOfWork.Save();
                return journalUserSetting;
            }
            throw new Exceptions.BusinessLogicException("Отсутствует подключение к центральной БД.");
        }

        public JournalUserSetting FindJournalUserSetting(Guid? id)
        {
            // A null id yields a new, unsaved JournalUserSetting rather than null, so callers
            // always receive an object to fill in.
            return id.HasValue ? _journalUserSettingService.Find(id.Value) : new JournalUserSetting();
        }

        /// <summary>
        /// SingleOrDefault returns null when no setting matches the journal/section/user triple. It
        /// throws if more than one row matches, so the triple is expected to be unique.
        /// </summary>
        public JournalUserSetting FindJournalUserSetting(Guid journalId, Guid sectionId, Guid userId)
        {
            return
                _journalUserSettingService.All().SingleOrDefault(s =>
                    s.JournalId == journalId && s.SectionId == sectionId && s.UserId == userId);
        }

        public JournalUserSetting UpdateJournalUserSetting(JournalUserSetting dto)
        {
            // Same guard as AddJournalUserSetting: the update is applied and saved only while the
            // central database is reachable, otherwise it throws.
            if (IsCentralDatabaseAccessable())
            {
                var journalUserSetting = _journalUserSettingService.Update(dto);
                UnitOfWork.Save();
                return journalUserSetting;
            }
            throw new Exceptions.BusinessLogicException("Отсутствует подключение к центральной БД.");
        }

        /// <summary>
        /// Обновление журнала
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        public override JournalEntity Update(JournalEntity dto)
        {
            // The modification stamp uses local time and is set before the repository update, so
            // it is part of the saved state. The save is immediate, so this call cannot be batched
            // with other pending changes.
            dto.LastModifiedDate = DateTime.Now;
            var updatedJournal = BaseRepository.Update(dto);
            UnitOfWork.Save();
            return updatedJournal;
        }

        /// <summary>
        /// Закрытие журнала
        /// </summary>
        /// <param name="journal">Журнал</param>
        /// <returns></returns>
        public JournalEntity Close(JournalEntity journal)
        {
            // Archiving marks the journal closed at the current local time. It then calls the base
            // Update, not the override above, so LastModifiedDate is not stamped on this path.
            journal.IsArchive = true;
            journal.EndDate = DateTime.Now;
            return base.Update(journal);
        }

        /// <summary>
        /// Создание журнала
        /// </summary>
        /// <param name="template">Шаблон</param>
        /// <param name="subtype"></param>
        /// <returns></returns>
        public JournalEntity Create(Template template, string subtype = null)
        {
            // Every new journal gets its own database file name built from a new Guid plus ".db".
            // JournalUnitOfWork later opens the journal's data by this name. Part numbering is
            // left to Add.
            var entity = new JournalEntity
            {
                DbFileNameHash = $"{Guid.NewGuid()}.db",
                StartDate = DateTime.Now,
                Template = template,
                Subtype = subtype
            };
            var journal = Add(entity);
            Logger.Log(NLog.LogLevel.Info,
                $"Был создан журнал '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal?.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal?.PartNumber}'.");
            return journal;
        }

        /// <summary>
        /// Создание копии журнала
        /// </summary>
        /// <param name="newJournal"></param>
        /// <returns></returns>
        public JournalEntity CreateCopy(JournalEntity newJournal)
        {
            // Copies keep every other field of the source (template, subtype, archive flag, start
            // date) but get a new id, the next part number (part 3 becomes part 4) and a new,
            // empty database file name. Clearing ScanFileName keeps the copy from pointing at the
            // source's scan file.
            newJournal.Id = Guid.NewGuid();
            newJournal.PartNumber++;
            newJournal.DbFileNameHash = $"{Guid.NewGuid()}.db";
            newJournal.ScanFileName = null;
            return Add(newJournal);
        }

        /// <summary>
        /// создает новый подтип журнала
        /// </summary>
        /// <param name="newJournal">Журнал</param>
        /// <param name="subtype">Подтип журнала</param>
        /// <returns></returns>
        public JournalEntity CreateSubtype(JournalEntity newJournal, string subtype = null)
        {
            // A new subtype starts a fresh series: part 1, not archived, started now, with its own
            // database file and no scan file. Because it is reset, the incoming object's previous
            // id and part number do not matter.
            newJournal.Id = Guid.NewGuid();
            newJournal.PartNumber = 1;
            newJournal.IsArchive = false;
            newJournal.StartDate = DateTime.Now;
            newJournal.DbFileNameHash = $"{Guid.NewGuid()}.db";
            newJournal.Subtype = subtype;
            newJournal.ScanFileName = null;
            var journal = Add(newJournal);
            Logger.Log(NLog.LogLevel.Info,
                $"Был создан журнал '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal.PartNumber}'.");
            return journal;
        }

        /// <summary>
        /// Синхронизация схемы журнала
        /// </summary>
        public JournalSynchronization Synchronize(Guid id, string templatesFolderPath)
        {
            // The committable transaction has a 240-second timeout and is committed only after all
            // schema and value sync below has run.
            using (CommittableTransaction transaction = new CommittableTransaction(TimeSpan.FromSeconds(240)))
            {
                // Find is expected to succeed; journal.TemplateId is dereferenced below without a
                // null check.
                var journal = Find(id);
                SynchronizeScan(journal, templatesFolderPath);

                Logger.Log(NLog.LogLevel.Info,
                    $"[Synchronize] Синхронизация журнала: '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal?.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal?.PartNumber}'.");
                // Picks the non-archived journal with the highest part number among those with the
                // same template and subtype. This may be the journal itself when it is the newest
                // active part.
                var lastSubTypeJournal = All().Where(j => j.TemplateId == journal.TemplateId && !j.IsArchive )
                    .OrderByDescending(j => j.PartNumber).FirstOrDefault(j=>j.Subtype.Equals(journal.Subtype));
                Logger.Log(NLog.LogLevel.Info,
                    $"[Synchronize] Последний журнал из серии журналов: '{lastSubTypeJournal?.Template?.Name} {(string.IsNullOrEmpty(lastSubTypeJournal?.Subtype) ? "" : "подтип " + lastSubTypeJournal.Subtype)} №{lastSubTypeJournal?.PartNumber}'.");
                // Schema sync runs sections before fields, on this journal's own database.
                using (JournalUnitOfWork journalUoW = new JournalUnitOfWork(journal.TemplateId,
                    journal.DbFileNameHash,
                    templatesFolderPath, _settingService.GetUncPath()))
                {
                    SectionService sectionService = new SectionService(journalUoW);
                    sectionService.Synchronization();
                    FieldService fieldService = new FieldService(journalUoW);
                    fieldService.Synchronization();
                }

                // The newer part's schema is synced only when it is strictly newer. Its field set
                // must be current before SynchronizeFieldValues moves values into it and checks
                // their field ids.
                if (lastSubTypeJournal != null && journal.PartNumber < lastSubTypeJournal.PartNumber)
                {
                    using (JournalUnitOfWork journalUoW = new JournalUnitOfWork(lastSubTypeJournal.TemplateId,
                        lastSubTypeJournal.DbFileNameHash,
                        templatesFolderPath, _settingService.GetUncPath()))
                    {
                        SectionService sectionService = new SectionService(journalUoW);
                        sectionService.Synchronization();
                        FieldService fieldService = new FieldService(journalUoW);
                        fieldService.Synchronization();
                    }
                }

                // Value sync runs inside the transaction scope but before the commit, so its
                // result is produced even if the commit then fails.
                var result = SynchronizeFieldValues(journal, templatesFolderPath);
                try
                {
                    transaction.Commit();
                }
                catch (TransactionAbortedException timeOutEx)
                {
                    // An aborted transaction, for example after the 240-second timeout, is only
                    // logged as a warning and the method still returns the sync result. Any other
                    // commit failure is logged and rethrown.
                    Logger.Log(NLog.LogLevel.Warn, timeOutEx,
                        $"[Synchronize] [TransactionAbortedException] Синхронизация журнала: '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal?.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal?.PartNumber}'.");
                }
                catch (Exception ex)
                {
                    Logger.Log(NLog.LogLevel.Error, ex,
                        $"[Synchronize] [Exception] Синхронизация журнала: '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal?.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal?.PartNumber}'.");
                    throw ex;
                }

                return result;
            }
        }

        /// <summary>
        /// Nothing happens for journals without a scan file. The copy under the templates folder
        /// takes precedence: when it exists it overwrites the UNC copy, otherwise the UNC copy is
        /// restored into the templates folder.
        /// </summary>
        private void SynchronizeScan(JournalEntity journal, string templatesFolderPath)
        {
            if (!string.IsNullOrEmpty(journal.ScanFileName))
            {
                string templatesFullPath = GetJournalScanFilePath(journal,templatesFolderPath);
                string uncPathFullPath = GetJournalScanFilePath(journal,_settingService.GetUncPath());
                if (File.Exists(templatesFullPath))
                {
                    File.Copy(templatesFullPath, uncPathFullPath, true);
                }
                // Re-checked after the first copy. Since that copy does not create the
                // templates-side file, this branch runs only when the templates copy was missing
                // from the start.
                if (!File.Exists(templatesFullPath))
                {
                    File.Copy(uncPathFullPath, templatesFullPath, true);
                }
            }
        }

        /// <summary>
        /// The path is root/templateId/journalId/ScanFileName. Each directory level is passed
        /// through GetOrCreateDirectory, whose returned string is used as the path.
        /// </summary>
        protected string GetJournalScanFilePath(JournalEntity journal, string templatesFolderPath)
        {
            var templateDirectoryPath = GetTemplateDirectoryPath(journal.Template, templatesFolderPath);
            return Path.Combine(
                Path.Combine(templateDirectoryPath, journal.Id.ToString()).GetOrCreateDirectory(),
                journal.ScanFileName);
        }

        /// <summary>
        /// Shared by the scan-path builder; the template folder is named after the template id
        /// under the given root.
        /// </summary>
        private string GetTemplateDirectoryPath(Template template, string templatesFolderPath)
        {
            return Path.Combine(templatesFolderPath, template.Id.ToString()).GetOrCreateDirectory();
        }

        /// <summary>
        /// Cинхронизации значений полей журнала
        /// </summary>
        private JournalSynchronization SynchronizeFieldValues(JournalEntity journal, string templatesFolderPath)
        {
            // The newest part is looked up again here with the subtype filter inside Where, which
            // gives the same journal as in Synchronize.
            Logger.Log(NLog.LogLevel.Info,
                $"[Synchronize] Синхронизация значений полей журнала: '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal.PartNumber}'.");
            // One UTC timestamp is taken for the whole run, so every value marked synced in this
            // call carries the same SyncedAt.
            DateTime syncedAt = DateTime.UtcNow;
            var lastSubTypeJournal = All().Where(j => j.TemplateId == journal.TemplateId && !j.IsArchive && j.Subtype.Equals(journal.Subtype))
                    .OrderByDescending(j => j.PartNumber)
                    .FirstOrDefault();
            // This branch runs when there is no active part of the series (lastSubTypeJournal is
            // null) or when this journal is older than the newest part. When the journal is itself
            // the newest part, it is skipped and handled by the push phase below.
            if (lastSubTypeJournal == null || journal.PartNumber < lastSubTypeJournal.PartNumber)
            {
                Logger.Log(NLog.LogLevel.Info,
                    $"[Synchronize] Синхронизация если существует более новый журнал: '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal.PartNumber}'.");
                List<FieldValue> unsyncedFieldValues = new List<FieldValue>();
                using (var uOw = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                           templatesFolderPath, _settingService.GetUncPath()))
                {
                    // Timestamp keeping is switched on for both contexts before any change is
                    // staged, so it applies to the saves made in this unit of work.
                    uOw.FieldValueRepository.CentralDbcontext.KeepTimeStamps = true;
                    uOw.FieldValueRepository.LocalDbContext.KeepTimeStamps = true;
                    // Synced rows are loaded tracked so they can be removed. Unsynced rows are
                    // loaded untracked, so they can be re-added to another context later without
                    // tracking conflicts.
                    List<FieldValue> syncedFieldValues = uOw.FieldValueRepository.LocalDbContext.FieldValues
                        .Where(fv => fv.IsSynced)
                        .ToList();
                    unsyncedFieldValues = uOw.FieldValueRepository.LocalDbContext.FieldValues.AsNoTracking()
                        .Where(fv => !fv.IsSynced).ToList();
                    Logger.Log(NLog.LogLevel.Info,
                        $"[Synchronize] Найдено полей для переноса в центр: {unsyncedFieldValues.Count} '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal.Subtype) ? "" :"подтип "+journal.Subtype)} №{journal.PartNumber}'.");
                    // The local synced rows are a cache of central data: they are dropped here and
                    // replaced below with a fresh copy of every central value, each marked synced
                    // at syncedAt.
                    foreach (var syncedFieldValue in syncedFieldValues)
                    {
                        uOw.FieldValueRepository.LocalDbContext.FieldValues.Remove(syncedFieldValue);
                    }

                    var centralValues = uOw.FieldValueRepository.CentralDbcontext.FieldValues.ToList();
                    foreach (var fieldValue in centralValues)
                    {
                        fieldValue.SyncedAt = syncedAt;
                        fieldValue.IsSynced = true;
                        uOw.FieldValueRepository.LocalDbContext.FieldValues.Add(fieldValue);
                    }

                    // переносятся только в более новый журнал; без него остаются в этом
                    foreach (var fieldValue in lastSubTypeJournal != null ? unsyncedFieldValues : new List<FieldValue>())
                    {
                        // Removal by id goes through the tracked instance, because the values in
                        // unsyncedFieldValues were read untracked.
                        var localFieldValue =
                            uOw.FieldValueRepository.LocalDbContext.FieldValues.Find(fieldValue.Id);
                        uOw.FieldValueRepository.LocalDbContext.FieldValues.Remove(localFieldValue);
                    }

                    // One save applies the cache refresh and, when a newer part exists, the
                    // removal of the values that move to it.
                    uOw.FieldValueRepository.LocalDbContext.SaveChanges();
                }

                if (lastSubTypeJournal != null)
                {
                    using (var uOw = new JournalUnitOfWork(lastSubTypeJournal.TemplateId,
                               lastSubTypeJournal.DbFileNameHash, templatesFolderPath, _settingService.GetUncPath()))
                    {
                        Logger.Log(NLog.LogLevel.Info,
                            $"[Synchronize] Перенос несинхронизированных полей в новый журнал: '{lastSubTypeJournal?.Template?.Name} {(string.IsNullOrEmpty(lastSubTypeJournal.Subtype) ? "" : "подтип " + lastSubTypeJournal.Subtype)} №{lastSubTypeJournal.PartNumber}'.");
                        // Moved values stay unsynced in the newer part, so its push phase sends
                        // them to central.
                        foreach (var fieldValue in unsyncedFieldValues)
                        {
                            fieldValue.IsSynced = false;
                            // Clearing the Field navigation keeps Add from also inserting the
                            // referenced Field into the newer journal's context. The value stays
                            // linked by FieldId only.
                            fieldValue.Field = null;
                            // Ids already present in the newer part are skipped, so running the
                            // sync again does not add duplicates.
                            if (uOw.FieldValueRepository.LocalDbContext.FieldValues.Find(fieldValue.Id) == null)
                            {
                                uOw.FieldValueRepository.LocalDbContext.FieldValues.Add(fieldValue);
                            }
                        }

                        var fieldIds = unsyncedFieldValues.Select(fv => fv.FieldId);
                        var journalFieldIds = uOw.FieldRepository.All().Select(f => f.Id).ToList();
                        // The check covers every field id that was moved. If even one field is
                        // missing from the newer part, none of the added values are saved there,
                        // because this context is disposed without SaveChanges.
                        if (fieldIds.Any(fieldId => !journalFieldIds.Contains(fieldId)))
                        {
                            Logger.Log(NLog.LogLevel.Info,
                                $"[Synchronize] В ужрнале нет полей, значения которых вставляется: Inserted fieldIds- {string.Join(',', fieldIds)}; " +
                                $"'{lastSubTypeJournal?.Template?.Name} {(string.IsNullOrEmpty(lastSubTypeJournal.Subtype) ? "" : "подтип " + lastSubTypeJournal.Subtype)} №{lastSubTypeJournal.PartNumber}'.");
                            // значения уже удалены из прежнего журнала: возвращаются в него, чтобы не пропасть
                            using (var journalUoW = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash,
                                       templatesFolderPath, _settingService.GetUncPath()))
                            {
                                journalUoW.FieldValueRepository.LocalDbContext.KeepTimeStamps = true;
                                journalUoW.FieldValueRepository.LocalDbContext.FieldValues.AddRange(unsyncedFieldValues);
                                journalUoW.FieldValueRepository.LocalDbContext.SaveChanges();
                            }
                        }
                        else
                        {
                            // Reached only when every moved value's field exists in the newer
                            // part, so the move is saved as a whole.
                            uOw.FieldValueRepository.LocalDbContext.SaveChanges();
                        }
                    }
                }
            }

            JournalSynchronization result;

            // With no active part in the series, nothing is pushed to central. The result only
            // reports success and whether this journal's central database answers.
            if (lastSubTypeJournal == null)
            {
                using (var uOw = new JournalUnitOfWork(journal.TemplateId, journal.DbFileNameHash, templatesFolderPath,
                           _settingService.GetUncPath()))
                {
                    Logger.Log(NLog.LogLevel.Info,
                        $"[Synchronize] Журнал не имеет новых копий: '{journal?.Template?.Name} {(string.IsNullOrEmpty(journal.Subtype) ? "" : "подтип " + journal.Subtype)} №{journal.PartNumber}'.");
                    result = new JournalSynchronization
                    {
                        SynchronizationStatus = SynchronizationStatus.Success,
                        LastSyncedDateTime = DateTime.UtcNow.ToLocalTime(),
                        IsCentralJournalDatabaseAccessable = uOw.CheckConnection()
                    };
                }
            }
            else
            {
                // The push phase always targets the newest part, which may be the journal passed
                // in. The unit of work is disposed in the finally block, so the early Warning
                // return below also releases it.
                var uOw = new JournalUnitOfWork(lastSubTypeJournal.TemplateId, lastSubTypeJournal.DbFileNameHash,
                    templatesFolderPath, _settingService.GetUncPath());
                try
                {
                    Logger.Log(NLog.LogLevel.Info,
                        $"[Synchronize] Перенос локальных данных в центральную БД: '{lastSubTypeJournal?.Template?.Name} {(string.IsNullOrEmpty(lastSubTypeJournal.Subtype) ? "" : "подтип " + lastSubTypeJournal.Subtype)} №{lastSubTypeJournal.PartNumber}'.");
                    var fieldValueRepository = uOw.FieldValueRepository;
                    var localDbContext = fieldValueRepository.LocalDbContext;
                    var centralDbContext = fieldValueRepository.CentralDbcontext;
                    // Refreshes the newest part's synced cache the same way as for older parts.
                    // Central rows are copied through a projection that takes PartType from the
                    // related Field.
                    var syncedFieldValues = localDbContext.FieldValues.Where(fv => fv.IsSynced).ToList();
                    foreach (var fieldValue in syncedFieldValues)
                    {
                        localDbContext.FieldValues.Remove(fieldValue);
                    }

                    var centralFieldValues = centralDbContext.FieldValues
                        .Select(fv => new FieldValue
                        {
                            ChangedAt = fv.ChangedAt,
                            CreatedAt = fv.CreatedAt,
                            DigitalSignature = fv.DigitalSignature,
                            ErrorReasonRow = fv.ErrorReasonRow,
                            UniqRowId = fv.UniqRowId,
                            FieldId = fv.FieldId,
                            FullName = fv.FullName,
                            Id = fv.Id,
                            IsMarkAsError = fv.IsMarkAsError,
                            IsSynced = fv.IsSynced,
                            PartType = fv.Field.PartType,
                            Row = fv.Row,
                            SyncedAt = fv.SyncedAt,
                            Value = fv.Value
                        }).AsNoTracking().ToList();

                    foreach (var item in centralFieldValues)
                    {
                        item.SyncedAt = syncedAt;
                        item.IsSynced = true;
                        // In-table-part values exist once per field. Central's value overwrites a
                        // local one only when local holds a synced value for that field. It is
                        // added only when local has no value for the field at all. When local
                        // holds only an unsynced value, central's is skipped so the pending local
                        // edit is kept.
                        if (item.PartType == PartType.InTablePart)
                        {
                            // These Any checks query the database, where the synced rows removed
                            // above are still present until SaveChanges.
                            if (localDbContext.FieldValues.Any(fv =>
                                    fv.FieldId == item.FieldId && fv.IsSynced))
                            {
                                localDbContext.FieldValues.Update(item);
                            }
                            else if (!localDbContext.FieldValues.Any(fv => fv.FieldId == item.FieldId))
                            {
                                item.Field = null;
                                localDbContext.FieldValues.Add(item);
                            }
                        }
                        else
                        {
                            // Table-part values are always added to the local cache.
                            item.Field = null;
                            localDbContext.FieldValues.Add(item);
                        }
                    }

                    // The refreshed cache is saved before pushing, so the push reads a local
                    // database without the old synced rows.
                    localDbContext.SaveChanges();

                    var sectionIds = uOw.SectionRepository.All().Select(s => s.Id).ToList();
                    foreach (var sectionId in sectionIds)
                    {
                        // Unsynced local values of one section are grouped by their local Row and
                        // sent in row order. Each group is one table row.
                        var sectionFieldValues = localDbContext.FieldValues.Where(fv =>
                                fv.Field.SectionId == sectionId && !fv.IsSynced)
                            .Select(fv => new FieldValue
                            {
                                ChangedAt = fv.ChangedAt,
                                CreatedAt = fv.CreatedAt,
                                DigitalSignature = fv.DigitalSignature,
                                ErrorReasonRow = fv.ErrorReasonRow,
                                UniqRowId = fv.UniqRowId,
                                FieldId = fv.FieldId,
                                FullName = fv.FullName,
                                Id = fv.Id,
                                IsMarkAsError = fv.IsMarkAsError,
                                IsSynced = fv.IsSynced,
                                PartType = fv.Field.PartType,
                                Row = fv.Row,
                                SyncedAt = fv.SyncedAt,
                                Value = fv.Value
                            }).AsNoTracking().ToList().GroupBy(fv => fv.Row).OrderBy(fv => fv.Key);
                        Logger.Log(NLog.LogLevel.Info,
                            $"[Synchronize] Перенос строк в ЦБД: {sectionFieldValues.Count()} '{lastSubTypeJournal?.Template?.Name} {(string.IsNullOrEmpty(lastSubTypeJournal.Subtype) ? "" : "подтип " + lastSubTypeJournal.Subtype)} №{lastSubTypeJournal.PartNumber}'.");

                        foreach (var fieldValueGroup in sectionFieldValues)
                        {
                            // Both limits are recomputed for every row group, because each saved
                            // group raises the central maximum row. For example, with
                            // TablePartMaxRows 10 and a central maximum row of 8, nextNumber is 9
                            // and 9 + 1 <= 10 passes. The next group gets 10, and 11 fails.
                            int nextNumber = GetNextNumber(fieldValueRepository, sectionId);
                            int tablePartMaxRows =
                                GetSectionTablePartMaxRows(fieldValueRepository, sectionId);
                            // Groups whose first value is an in-table-part value bypass the row
                            // limit. Table rows are accepted only while the new row index stays
                            // below TablePartMaxRows.
                            if ((nextNumber + 1 <= tablePartMaxRows) ||
                                fieldValueGroup.FirstOrDefault().PartType == PartType.InTablePart)
                            {
                                foreach (var entity in fieldValueGroup)
                                {
                                    entity.SyncedAt = syncedAt;
                                    entity.IsSynced = true;
                                    if (entity.PartType == PartType.InTablePart)
                                    {
                                        // In-table-part values are stored at row 0, updating
                                        // central's value for the field if one exists, otherwise
                                        // adding it.
                                        entity.Row = 0;
                                        if (centralDbContext.FieldValues.Any(fv =>
                                                fv.FieldId == entity.FieldId))
                                        {
                                            centralDbContext.FieldValues.Update(entity);
                                        }
                                        else
                                        {
                                            centralDbContext.FieldValues.Add(entity);
                                        }
                                    }
                                    else
                                    {
                                        // Table rows are renumbered onto central's sequence, so
                                        // the local row number is replaced by the next free
                                        // central row.
                                        entity.Row = nextNumber;
                                        centralDbContext.FieldValues.Add(entity);
                                    }

                                    // The local copy is updated or added as synced, so the same
                                    // value is not pushed again on the next run.
                                    if (localDbContext.FieldValues.Any(fv => fv.FieldId == entity.FieldId))
                                    {
                                        localDbContext.FieldValues.Update(entity);
                                    }
                                    else
                                    {
                                        localDbContext.FieldValues.Add(entity);
                                    }

                                    // Both contexts are saved after every single value. Groups
                                    // pushed before a Warning return therefore stay in central.
                                    centralDbContext.SaveChanges();
                                    localDbContext.SaveChanges();
                                }
                            }
                            else
                            {
                                // Stops at the first full table part. The remaining rows and
                                // sections stay unsynced, and ClosedJournalGuid carries the newest
                                // part's id.
                                Logger.Log(NLog.LogLevel.Info,
                                    $"[Synchronize] Выполнилась частичная синхронизация журнала: [RowNumber {nextNumber} <= (MaxInTablePart) {tablePartMaxRows}] '{lastSubTypeJournal.Template.Name} {lastSubTypeJournal.Subtype} №{lastSubTypeJournal.PartNumber}'.");
                                return new JournalSynchronization
                                {
                                    SynchronizationStatus = SynchronizationStatus.Warning,
                                    ClosedJournalGuid = lastSubTypeJournal.Id,
                                    LastSyncedDateTime = DateTime.UtcNow.ToLocalTime(),
                                    IsCentralJournalDatabaseAccessable = uOw.CheckConnection()
                                };
                            }
                        }
                    }

                    Logger.Log(NLog.LogLevel.Info,
                        $"[Synchronize] Выполнилась синхронизация журнала: '{lastSubTypeJournal?.Template?.Name} {(string.IsNullOrEmpty(lastSubTypeJournal.Subtype) ? "" : "подтип " + lastSubTypeJournal.Subtype)} №{lastSubTypeJournal.PartNumber}'.");
                    result = new JournalSynchronization
                    {
                        SynchronizationStatus = SynchronizationStatus.Success,
                        LastSyncedDateTime = DateTime.UtcNow.ToLocalTime(),
                        IsCentralJournalDatabaseAccessable = uOw.CheckConnection()
                    };
                }
                finally
                {
                    uOw?.Dispose();
                }
            }

            return result;
        }

        private int GetSectionTablePartMaxRows(FieldValueRepository fieldValueRepository, Guid sectionId)
        {
            // Takes the section from the first central field with this section id. First throws if
            // central has no field in the section.
            var section = fieldValueRepository.CentralDbcontext.Fields.First(f => f.SectionId == sectionId).Section;
            return section.TablePartMaxRows;
        }
        private int GetNextNumber(FieldValueRepository fieldValueRepository, Guid sectionId)
        {
            int nextNumber;
            // The Any check is needed because Max over an empty row sequence throws. A section
            // with no table-part values starts at row 0, otherwise at the highest stored row plus
            // one.
            if (fieldValueRepository.CentralDbcontext.FieldValues
                .Any(f => f.Field.SectionId == sectionId && f.Field.PartType == PartType.TablePart))
            {
                nextNumber = fieldValueRepository.CentralDbcontext.FieldValues
                    .Where(f => f.Field.SectionId == sectionId && f.Field.PartType == PartType.TablePart).Max(f => f.Row) + 1;
            }
            else
            {
                nextNumber = 0;
            }

            return nextNumber;
        }

        #endregion
    }
}
