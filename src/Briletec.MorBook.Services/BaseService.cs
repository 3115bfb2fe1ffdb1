using System;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Repositories;
using Briletec.MorBook.Services.Contracts;
using NLog;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Базовый сервис сущности
    /// </summary>
    /// <typeparam name="T">Тип сущности</typeparam>
    public class BaseService<T> : IBaseService<T> where T : class, new()
    {
        private readonly bool _saveOnLocalDb;

        /// <summary>
        /// Единица работы с БД
        /// </summary>
        protected IUnitOfWork UnitOfWork { get; }

        /// <summary>
        /// Репозиторий сущности
        /// </summary>
        protected BaseRepository<T> BaseRepository { get; }

        /// <summary>
        /// Логгер
        /// </summary>
        protected Logger Logger { get; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="unitOfWork">Единица работы с БД</param>
        /// <param name="logger">Логгер (null - логгер по имени сервиса)</param>
        /// <param name="saveOnLocalDb">Данные хранятся в локальной БД: запись не требует центральной БД</param>
        public BaseService(IUnitOfWork unitOfWork, Logger logger = null, bool saveOnLocalDb = false)
        {
            UnitOfWork = unitOfWork;
            BaseRepository = unitOfWork.GetRepository<T>();
            Logger = logger ?? LogManager.GetLogger(GetType().FullName);
            _saveOnLocalDb = saveOnLocalDb;
        }

        /// <inheritdoc/>
        public IQueryable<T> All() => BaseRepository.All();

        /// <inheritdoc/>
        public IQueryable<T> AllAsNoTracking() => BaseRepository.AllAsNoTracking();

        /// <inheritdoc/>
        public T Find(Guid? id) => id.HasValue ? BaseRepository.Find(id.Value) : new T();

        /// <inheritdoc/>
        public T Add(T domain)
        {
            var entity = BaseRepository.Add(domain);
            UnitOfWork.Save();
            return entity;
        }

        /// <inheritdoc/>
        public virtual T Update(T domain)
        {
            var entity = BaseRepository.Update(domain);
            UnitOfWork.Save();
            return entity;
        }

        /// <inheritdoc/>
        public void Delete(Guid id)
        {
            var entity = BaseRepository.Find(id);
            if (entity == null)
                throw new Exception($"Не найдена запись {typeof(T).Name} с идентификатором = {id}");

            try
            {
                BaseRepository.Delete(entity);
                UnitOfWork.Save();
            }
            catch (Exception e)
            {
                throw new Exception("Невозможно удалить запись", e);
            }
        }

        /// <inheritdoc/>
        public bool IsCentralDatabaseAccessable() => _saveOnLocalDb || UnitOfWork.IsCentralDatabaseAccessible();
    }
}
