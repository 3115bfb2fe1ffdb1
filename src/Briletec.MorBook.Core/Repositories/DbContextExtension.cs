using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories
{
    public static class DbContextExtension
    {
        /// <summary>
        /// Обновить связь многие-ко-многим: удалить из текущей коллекции отсутствующие в новой, добавить новые.
        /// </summary>
        /// <param name="context">Контекст БД.</param>
        /// <param name="currentItems">Текущие элементы связи.</param>
        /// <param name="newItems">Новые элементы связи.</param>
        /// <param name="getKey">Ключ элемента.</param>
        public static void TryUpdateManyToMany<T, TKey>(this DbContext context, IEnumerable<T> currentItems, IEnumerable<T> newItems, Func<T, TKey> getKey) where T : class
        {
            var current = currentItems.ToList();
            var incoming = newItems.ToList();
            var newKeys = incoming.Select(getKey).ToHashSet();
            var currentKeys = current.Select(getKey).ToHashSet();
            context.Set<T>().RemoveRange(current.Where(x => !newKeys.Contains(getKey(x))));
            context.Set<T>().AddRange(incoming.Where(x => !currentKeys.Contains(getKey(x))));
        }
    }
}
