using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories
{
    /// <summary>
    /// Базовый репозиторий сущности
    /// </summary>
    /// <typeparam name="T">Тип сущности</typeparam>
    public class BaseRepository<T> where T : class
    {
        /// <summary>
        /// Контекст БД
        /// </summary>
        public DbContext DbContext { get; }

        /// <summary>
        /// Набор сущностей
        /// </summary>
        public DbSet<T> DbSet { get; }

        public BaseRepository(DbContext context)
        {
            DbContext = context;
            DbSet = context.Set<T>();
        }

        public IQueryable<T> All() => DbSet;

        public IQueryable<T> AllAsNoTracking() => DbSet.AsNoTracking();

        public T Find(params object[] keyValues) => DbSet.Find(keyValues);

        public T Add(T entity) => DbSet.Add(entity).Entity;

        public virtual T Update(T entity) => DbSet.Update(entity).Entity;

        public void Delete(T entity) => DbSet.Remove(entity);
    }
}
