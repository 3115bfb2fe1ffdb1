using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Repositories;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.UnitOfWorks
{
    /// <summary>
    /// Единица работы с центральной общей БД (путь - настройка UNC_PATH локальной БД)
    /// </summary>
    public class CentralUnitOfWork : BaseCommonUnitOfWork, ICentralUnitOfWork
    {
        private readonly string _error;

        public CentralUnitOfWork()
        {
            using (var localContext = CreateLocalContext(out _))
            {
                Context = CreateCentralContext(GetUncPath(localContext), out var connectionString, out _error);
                ConnectionString = connectionString;
            }
        }

        public ExcelSourceRepository ExcelSourceRepository => (ExcelSourceRepository)GetRepository<ExcelSource>();

        public TemplateRepository TemplateRepository => (TemplateRepository)GetRepository<Template>();

        public override bool IsCentralDatabaseAccessible() => Context != null;

        /// <summary>
        /// Ошибка доступа к центральной БД (null, если она доступна)
        /// </summary>
        public string GetCentralDbAccessError() => _error;
    }
}
