using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.Repositories.Journal;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using System;
using System.IO;

namespace Briletec.MorBook.Core.UnitOfWorks
{
    /// <summary>
    /// Единица работы с БД журнала: локальной (папка шаблонов) и центральной (папка UNC_PATH).
    /// Если центральная БД недоступна, вместо неё используется локальная.
    /// </summary>
    public class JournalUnitOfWork : BaseUnitOfWork
    {
        private readonly JournalContext _localContext;
        private readonly JournalContext _centralContext;

        public JournalUnitOfWork(Guid templateId, string dbFileNameHash, string templatesFolderPath, string uncPath)
        {
            var configuration = DbConfigurationManager.GetLocalJournalDbConfiguration(dbFileNameHash, templateId, templatesFolderPath);
            ConnectionString = configuration.ConnectionString;
            Context = _localContext = new JournalContext(configuration);
            if (!string.IsNullOrWhiteSpace(uncPath) && (Directory.Exists(uncPath) || File.Exists(uncPath)))
            {
                try
                {
                    _centralContext = new JournalContext(DbConfigurationManager.GetCentralJournalDbConfiguration(dbFileNameHash, templateId, uncPath));
                }
                catch (Exception)
                {
                    _centralContext = null;
                }
            }
            _centralContext ??= _localContext;
        }

        /// <summary>
        /// Строка подключения к локальной БД журнала
        /// </summary>
        public string ConnectionString { get; }

        public FieldValueRepository FieldValueRepository => (FieldValueRepository)GetRepository<FieldValue>();

        public FieldRepository FieldRepository => (FieldRepository)GetRepository<Field>();

        public SectionRepository SectionRepository => (SectionRepository)GetRepository<Section>();

        protected override object CreateRepository(Type entityType)
        {
            if (entityType == typeof(FieldValue))
                return new FieldValueRepository(_localContext, _centralContext);
            if (entityType == typeof(Field))
                return new FieldRepository(_localContext, _centralContext);
            if (entityType == typeof(Section))
                return new SectionRepository(_localContext, _centralContext);
            return null;
        }

        /// <summary>
        /// Доступна ли центральная БД журнала
        /// </summary>
        public bool CheckConnection()
        {
            try
            {
                return _centralContext != _localContext && _centralContext.Database.CanConnect();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override bool IsCentralDatabaseAccessible() => CheckConnection();

        public override void Dispose()
        {
            if (_centralContext != _localContext)
                _centralContext.Dispose();
            base.Dispose();
        }
    }
}
