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
        private readonly CommonContext _localContext;
        private LastSyncedDateTimeRepository _lastSyncedDateTimeRepository;

        public CommonUnitOfWork()
        {
            _localContext = CreateLocalContext(out var localConnectionString);
            Context = CreateCentralContext(GetUncPath(_localContext), out var connectionString, out _);
            _isCentral = Context != null;
            if (_isCentral)
            {
                ConnectionString = connectionString;
            }
            else
            {
                Context = _localContext;
                ConnectionString = localConnectionString;
            }
        }

        public UserRepository UserRepository => (UserRepository)GetRepository<User>();

        public RoleRepository RoleRepository => (RoleRepository)GetRepository<Role>();

        /// <summary>
        /// Время последней синхронизации этой машины: всегда в локальной общей БД
        /// </summary>
        public LastSyncedDateTimeRepository LastSyncedDateTimeRepository =>
            _lastSyncedDateTimeRepository ??= new LastSyncedDateTimeRepository(_localContext);

        public override bool IsCentralDatabaseAccessible() => _isCentral;

        public override void Dispose()
        {
            base.Dispose();
            if (_isCentral)
                _localContext.Dispose();
        }
    }
}
