using System;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IRoleService : IBaseService<Role>
    {
        /// <summary>
        /// Обновить роль
        /// </summary>
        Role Update(Role role);

        /// <summary>
        /// Добавить роль
        /// </summary>
        Role Add(Role role);

        /// <summary>
        /// Проверка уникальности имени.
        /// </summary>
        bool IsNameUnique(Guid? id, string name);
    }
}
