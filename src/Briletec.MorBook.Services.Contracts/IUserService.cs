using System;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IUserService : IBaseService<User>
    {
        /// <summary>
        /// Проверка активности пользователя.
        /// </summary>
        /// <param name="id">Id пользователя</param>
        bool CheckUserActive(Guid id);

        /// <summary>
        /// Аутентификация пользователя.
        /// </summary>
        /// <param name="login">Логин или email пользователя</param>
        /// <param name="password">Пароль пользователя</param>
        Guid? Validate(string login, string password);
        /// <summary>
        /// This overload takes no password and returns the User rather than its id.
        /// </summary>
        User Validate(string loginOrEmail);
        /// <summary>
        /// The id is nullable, as in ITemplateService.IsNameUnique.
        /// </summary>
        bool IsEmailUnique(Guid? id, string email);
        bool IsLoginUnique(Guid? id, string login);
        /// <summary>
        /// Takes only the id; the new state is not passed in.
        /// </summary>
        void ChangeActive(Guid id);
        void SetJournalToUser(Guid userId, Guid journalId);
    }
}
