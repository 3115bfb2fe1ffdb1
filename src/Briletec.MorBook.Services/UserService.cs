/*
 * User service whose updates need a reachable central database and must leave at least one active
 * user holding every function assigned to roles. It also offers login lookup, case-insensitive
 * uniqueness checks and journal assignment. Activity toggling goes through the same guarded
 * update.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using System;
using System.Linq;

namespace Briletec.MorBook.Services
{
    public class UserService : BaseService<User>, IUserService
    {
        private readonly IFunctionService _functionService;
        private readonly IRoleService _roleService;

        public UserService(IUnitOfWork unitOfWork, 
                           IFunctionService functionService, 
                           IRoleService roleService ) : base(unitOfWork)
        {
            _functionService = functionService;
            _roleService = roleService;
        }

        /// <summary>
        /// A user counts as full-rights when the distinct function ids across their roles cover
        /// every id from GetAllRolesFunctionsIds. The update proceeds if another active user is
        /// full-rights, or if the edited user stays full-rights and active. Example: ids {F1, F2},
        /// only user A holds both; removing A's role carrying F2 throws.
        /// </summary>
        public new User Update(User user)
        {
            if (IsCentralDatabaseAccessable())
            {
                var functionIds = _functionService.GetAllRolesFunctionsIds();
                var userWithFunction = All()
                        .Where(u => u.UserRoles
                                     .SelectMany(ur => ur.Role.RoleFunctions.Select(r => r.FunctionId))
                                     .Distinct()
                                     .Count(f => functionIds.Contains(f)) == functionIds.Count() // есть все права
                                     && u.IsActive                                              // активен
                                     && u.Id != user.Id                                         // не текущий пользователь
                                     );

                // Roles are loaded by RoleId because the check below reads Role.RoleFunctions on
                // the incoming user.
                foreach (var userRole in user.UserRoles)
                {
                    userRole.Role = _roleService.Find(userRole.RoleId);
                }

                if (userWithFunction.Any() ||
                    (user.UserRoles.SelectMany(ur => ur.Role.RoleFunctions.Select(r => r.FunctionId)).Distinct().Count(f => functionIds.Contains(f)) == functionIds.Count()
                         // есть все права
                         && user.IsActive                        // активен
                         )
                    )
                {
                    // The repository gets both the incoming user and the stored copy found by id,
                    // and the change is saved at once.
                    var result = ((CommonUnitOfWork)UnitOfWork).UserRepository.Update(user, BaseRepository.Find(user.Id));

                    UnitOfWork.Save();
                    return result;
                }
                throw new Exception(
                        "Запрещено делать неактивным или убирать роль 'Администратор' (функции управления ролями) у единственного пользователя с этой ролью.");
            }
            throw new Exception("Отсутствует подключение к центральной БД.");
        }

        public bool CheckUserActive(Guid id)
        {
            var user = UnitOfWork.GetRepository<User>().Find(id);
            return user.IsActive;
        }

        /// <summary>
        /// Id of the first user whose login and password both match exactly, or null.
        /// </summary>
        public Guid? Validate(string login, string password)
        {
            return UnitOfWork
                .GetRepository<User>()
                .All()
                .FirstOrDefault(t => t.Password == password && t.Login == login)?.Id;
        }

        /// <summary>
        /// The one value is matched against login or email; the first match is returned, or null.
        /// </summary>
        public User Validate(string loginOrEmail)
        {
            return UnitOfWork
                .GetRepository<User>()
                .All()
                .FirstOrDefault(t => t.Login == loginOrEmail || t.Email == loginOrEmail);
        }

        /// <summary>
        /// Loads all users into memory to compare ignoring case; the given id and blank emails are
        /// skipped.
        /// </summary>
        public bool IsEmailUnique(Guid? id, string email) =>
            !BaseRepository.All().ToList().Any(u => (!id.HasValue || u.Id != id.Value) &&
                                   !string.IsNullOrWhiteSpace(u.Email) &&
                                   u.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));

        public bool IsLoginUnique(Guid? id, string login) =>
            !BaseRepository.All().ToList().Any(u => (!id.HasValue || u.Id != id.Value) &&
                                   u.Login.Equals(login.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Calls this class's Update, so deactivating the last active full-rights user, or any
        /// change without the central database, throws.
        /// </summary>
        public void ChangeActive(Guid id)
        {
            var user = Find(id);
            user.IsActive = !user.IsActive; //Cменить активность записи
            Update(user);
        }

        public void SetJournalToUser(Guid userId, Guid journalId)
        {
            var user = Find(userId);
            user.UserJournals.Add(new UserJournal { JournalId = journalId });
            UnitOfWork.Save();
        }
    }
}
