using System;
using System.Linq;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Shared CRUD contract. T must be a reference type with a public parameterless constructor.
    /// Find takes a nullable id, Delete does not.
    /// </summary>
    public interface IBaseService<T> where T : class, new()
    {
        /// <summary>
        /// Все записи
        /// </summary>
        IQueryable<T> All();

        /// <summary>
        /// Все записи без отслеживания
        /// </summary>
        IQueryable<T> AllAsNoTracking();

        /// <summary>
        /// Поиск записи
        /// </summary>
        T Find(Guid? id);

        /// <summary>
        /// Добавление записи
        /// </summary>
        T Add(T domain);

        /// <summary>
        /// Обновление записи
        /// </summary>
        T Update(T domain);

        /// <summary>
        /// Удаление записи
        /// </summary>
        void Delete(Guid id);

        bool IsCentralDatabaseAccessable();
    }
}
