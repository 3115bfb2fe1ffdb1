using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Repositories;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Core.UnitOfWorks
{
    /// <summary>
    /// Базовая единица работы: контекст БД и репозитории его сущностей
    /// </summary>
    public abstract class BaseUnitOfWork : IUnitOfWork, IDisposable
    {
        private readonly Dictionary<Type, object> _repositories = new Dictionary<Type, object>();

        /// <summary>
        /// Контекст БД
        /// </summary>
        protected DbContext Context { get; set; }

        public BaseRepository<T> GetRepository<T>() where T : class
        {
            if (!_repositories.TryGetValue(typeof(T), out var repository))
            {
                repository = CreateRepository(typeof(T)) ?? new BaseRepository<T>(Context);
                _repositories[typeof(T)] = repository;
            }
            return (BaseRepository<T>)repository;
        }

        /// <summary>
        /// Создать собственный репозиторий сущности (null - базовый)
        /// </summary>
        protected abstract object CreateRepository(Type entityType);

        public int Save() => Context.SaveChanges();

        public void BeginTransaction() => Context.Database.BeginTransaction();

        public void EndTransaction() => Context.Database.CommitTransaction();

        public abstract bool IsCentralDatabaseAccessible();

        public virtual void Dispose() => Context?.Dispose();
    }
}
