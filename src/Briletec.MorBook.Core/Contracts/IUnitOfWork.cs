using Briletec.MorBook.Core.Repositories;

namespace Briletec.MorBook.Core.Contracts
{
    /// <summary>
    /// Единица работы с базой данных
    /// </summary>
    public interface IUnitOfWork
    {
        /// <summary>
        /// Репозиторий сущности
        /// </summary>
        BaseRepository<T> GetRepository<T>() where T : class;

        /// <summary>
        /// Сохранить изменения
        /// </summary>
        int Save();

        /// <summary>
        /// Начать транзакцию
        /// </summary>
        void BeginTransaction();

        /// <summary>
        /// Завершить (подтвердить) транзакцию
        /// </summary>
        void EndTransaction();

        /// <summary>
        /// Доступна ли центральная БД
        /// </summary>
        bool IsCentralDatabaseAccessible();
    }

    /// <summary>
    /// Единица работы с локальной общей БД
    /// </summary>
    public interface ILocalUnitOfWork : IUnitOfWork
    {
    }

    /// <summary>
    /// Единица работы с центральной общей БД
    /// </summary>
    public interface ICentralUnitOfWork : IUnitOfWork
    {
    }
}
