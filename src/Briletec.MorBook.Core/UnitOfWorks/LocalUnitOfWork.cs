using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Repositories;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.UnitOfWorks
{
    /// <summary>
    /// Единица работы с локальной общей БД
    /// </summary>
    public class LocalUnitOfWork : BaseCommonUnitOfWork, ILocalUnitOfWork
    {
        public LocalUnitOfWork()
        {
            Context = CreateLocalContext(out var connectionString);
            ConnectionString = connectionString;
        }

        public TemplateRepository TemplateRepository => (TemplateRepository)GetRepository<Template>();

        public override bool IsCentralDatabaseAccessible() => false;
    }
}
