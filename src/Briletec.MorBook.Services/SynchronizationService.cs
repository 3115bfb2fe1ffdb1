/*
 * Coordinates the local and central databases. It reports whether the central database is
 * reachable, picks which one to check for pending migrations, and describes where the data lives.
 * Synchronize runs only when the central database is reachable and then performs three steps in
 * order: the Dapper repository's data synchronization, Excel reference file copying, and
 * reconciliation of template files between local folders, central folders and stored content. A
 * failure in any step is rethrown wrapped in one exception.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Contracts.Dapper;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Contracts.DTO;

namespace Briletec.MorBook.Services
{
    public class SynchronizationService : ISynchronizationService
    {
        private LocalUnitOfWork _localUnitOfWork;
        private CentralUnitOfWork _centralUnitOfWork;

        private readonly ISettingService _settingService;
        private readonly ISynchronizationDapperRepository _synchronizationDapperRepository;
        private readonly IOdbcService _odbcService;

        public SynchronizationService(ILocalUnitOfWork localUnitOfWork,
        ICentralUnitOfWork centralUnitOfWork,
        ISettingService settingService,
        ISynchronizationDapperRepository synchronizationDapperRepository,
        IOdbcService odbcService)
        {
            // The injected interfaces are cast to the concrete unit-of-work classes, so any other
            // implementation fails here with an InvalidCastException.
            _localUnitOfWork = (LocalUnitOfWork)localUnitOfWork;
            _centralUnitOfWork = (CentralUnitOfWork)centralUnitOfWork;
            _settingService = settingService;
            _synchronizationDapperRepository = synchronizationDapperRepository;
            _odbcService = odbcService;
        }

        // проверка на доступность центральной базы и получение ошибки доступа
        public DbStateDto GetCentralDbState() => new DbStateDto
        {
            IsReachable = _centralUnitOfWork.IsCentralDatabaseAccessible(),
            ErrorMessage = _centralUnitOfWork.GetCentralDbAccessError()
        };

        // проверка на наличие не примененных миграции
        public bool IsMigrationsDifferent()
        {
            // When the central database cannot be reached, the local database is checked instead,
            // so the answer can come from either store.
            if (_centralUnitOfWork.IsCentralDatabaseAccessible())
            {
                return _centralUnitOfWork.IsMigrationsDifferent();
            }
            else
            {
                return _localUnitOfWork.IsMigrationsDifferent();
            }
        }

        // синхронизация данных
        public bool Synchronize(LocalOptions options)
        {
            // An unreachable central database returns false without trying any step; true means
            // all three steps finished, because exceptions are rethrown with the original as inner
            // exception.
            if (!_centralUnitOfWork.IsCentralDatabaseAccessible())
                return false;

            try
            {
                _synchronizationDapperRepository.Synchronize();
                SyncReferenceFiles(options);
                SyncTemplatesFiles(options);
            }
            catch(Exception ex)
            {
                throw new Exception("Ошибка синхронизации данных", ex);
            }

            return true;
        }

        // получение информации о БД
        public DbInformationDto GetDbInformationDto()
        {
            var uncPath = _settingService.GetUncPath();
            var filePath = uncPath;
            // A path that is not an existing directory and ends in .xml (case-sensitive) is
            // replaced by a description of the central SQL Server connection; with no initial
            // catalog, a fixed message replaces the server and database names.
            if (!Directory.Exists(uncPath) && uncPath.EndsWith(".xml"))
            {
                filePath = "SQL Server ";
                var connectionString = _centralUnitOfWork.GetConnectionString();
                var builder = new SqlConnectionStringBuilder(connectionString);
                filePath += !string.IsNullOrEmpty(builder.InitialCatalog) 
                    ? $"(Сервер - {builder.DataSource}; База данных - {builder.InitialCatalog})"
                    : "(Информация по серверу недоступна)";
            }

            return new DbInformationDto
            {
                IsCentralDb = _centralUnitOfWork.IsCentralDatabaseAccessible(),
                FilePath = filePath
            };
        }

        /// <summary>
        /// Синхронизация Excel справочников
        /// </summary>
        /// <param name="options">Конфигурация</param>
        private void SyncReferenceFiles(LocalOptions options)
        {
            // Excel sources are read from the central database; each file has no extension and is
            // named by its source Id, locally under RootPath/ExcelOdbcPath and in the same
            // relative folder under the central path.
            var excels = _centralUnitOfWork.ExcelSourceRepository.All().ToList();
            var odbcPath = DirectoryExtension.GetOrCreateDirectory(Path.Combine(options.RootPath, options.ExcelOdbcPath));

            foreach (var excel in excels)
            {
                var central = Path.Combine(_settingService.GetUncPathToCentralDb(), options.ExcelOdbcPath, excel.Id.ToString());
                var local = Path.Combine(odbcPath, excel.Id.ToString());

                const string driver = "{Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)}";
                var connectionString = $"Driver={driver};DBQ={local};";

                // An existing local file is never overwritten here: the central copy is used when
                // present, otherwise the content stored in the database is written, and a source
                // with neither is skipped.
                if (File.Exists(central))
                {
                    if (!File.Exists(local))
                    {
                        // Закрыть подключение
                        _odbcService.CloseConnection(connectionString);
                        File.Copy(central, local, true);
                    }
                }
                else
                {
                    if (!File.Exists(local))
                    {
                        if (excel.FileContent != null)
                        {
                            File.WriteAllBytes(local, excel.FileContent);
                        }   
                    }
                }
            }
        }

        /// <summary>
        /// Синхронизация файлов утверждений
        /// </summary>
        /// <param name="options">Конфигурация</param>
        private void SyncTemplatesFiles(LocalOptions options)
        {
            // Templates are read untracked from the local database; each uses folder Id under
            // RootPath/TemplateFolder locally and under the central path centrally, with the file
            // named by FileNameHash.
            var templates = _localUnitOfWork.TemplateRepository.AllAsNoTracking().ToList();
            var centralPath = _settingService.GetUncPathToCentralDb();
            foreach (var template in templates)
            {
                var local = DirectoryExtension.GetOrCreateDirectory(Path.Combine(options.RootPath, options.TemplateFolder, template.Id.ToString()));
                var fileLocalPath = Path.Combine(local, template.FileNameHash);

                var central = DirectoryExtension.GetOrCreateDirectory(Path.Combine(centralPath, template.Id.ToString()));
                var fileCentralPath = Path.Combine(central, template.FileNameHash);

                // A file present locally whose content is missing in the database is read into the
                // template, which is then passed to the central template repository's Update.
                if (File.Exists(fileLocalPath) && template.FileContent == null)
                {
                    using var fileStream = File.OpenRead(fileLocalPath);
                    var buffer = new byte[fileStream.Length];
                    fileStream.Read(buffer, 0, buffer.Length);
                    template.FileContent = buffer;

                    _centralUnitOfWork.TemplateRepository.Update(template);
                }

                // The central file is copied only when no local file exists; without a central
                // file, stored content, when present, is written and overwrites any local file.
                if (File.Exists(fileCentralPath))
                {
                    if (!File.Exists(fileLocalPath))
                    {
                        File.Copy(fileCentralPath, fileLocalPath);
                    }
                }
                else
                {
                    if (template.FileContent != null)
                    {
                        File.WriteAllBytes(fileLocalPath, template.FileContent);
                    }
                }
            }
        }
    }
}
