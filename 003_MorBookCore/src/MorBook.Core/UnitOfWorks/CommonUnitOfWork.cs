using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Repositories;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.UnitOfWorks
{
    /// <summary>
    /// Единица работы с общей БД: центральной, пока она доступна, иначе локальной
    /// </summary>
    public class CommonUnitOfWork : BaseCommonUnitOfWork
    {
        private readonly bool _isCentral;
        private LastSyncedDateTimeRepository _lastSyncedDateTimeRepository;

        public CommonUnitOfWork()
        {
            var localContext = CreateLocalContext(out var localConnectionString);
            Context = CreateCentralContext(GetUncPath(localContext), out var connectionString, out _);
            _isCentral = Context != null;
            if (_isCentral)
            {
                localContext.Dispose();
                ConnectionString = connectionString;
            }
            else
            {
                Context = localContext;
                ConnectionString = localConnectionString;
            }
        }

        public UserRepository UserRepository => (UserRepository)GetRepository<User>();

        public RoleRepository RoleRepository => (RoleRepository)GetRepository<Role>();

        public LastSyncedDateTimeRepository LastSyncedDateTimeRepository =>
            _lastSyncedDateTimeRepository ??= new LastSyncedDateTimeRepository((CommonContext)Context);

        public override bool IsCentralDatabaseAccessible() => _isCentral;
    }
}
