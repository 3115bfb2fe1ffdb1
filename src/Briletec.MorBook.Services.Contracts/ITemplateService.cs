using System;
using System.Collections.Generic;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// All(Guid) overloads the parameterless base All and returns a materialised List rather than a
    /// query.
    /// </summary>
    public interface ITemplateService : IBaseService<Template>
    {
        /// <summary>
        /// Все доступные пользователю шаблоны.
        /// </summary>
        /// <param name="userId">Id пользователя</param>
        List<Template> All(Guid userId);

        /// <summary>
        /// Проверка уникальности имени шаблона.
        /// </summary>
        bool IsNameUnique(Guid? id, string name);
    }
}
