using System;
using System.Linq;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Сервис ролей
    /// </summary>
    public partial class RoleService : BaseService<Role>, IRoleService
    {
        private readonly IFunctionService _functionService;

        /// <summary>
        /// Конструктор
        /// </summary>
        public RoleService(IUnitOfWork unitOfWork, IFunctionService functionService) : base(unitOfWork)
        {
            _functionService = functionService;
        }

        /// <inheritdoc/>
        public new Role Update(Role role)
        {
            if (!IsCentralDatabaseAccessable())
                throw new Exception("Отсутствует подключение к центральной БД.");

            var currentRole = BaseRepository.Find(role.Id);

            if (!CheckRoleFunctions(currentRole, role))
            {
                throw new Exception("Невозможно изменить единственную роль с функциями управления ролями.");
            }

            var updatedRole = ((CommonUnitOfWork)UnitOfWork).RoleRepository.Update(role, currentRole);
            UnitOfWork.Save();
            return updatedRole;
        }

        /// <summary>
        /// Проверяет что в системе есть хотя бы одна роль со всеми ролевыми функциями
        /// </summary>
        /// <param name="currentRole">Роль, которая на данный момент есть в базе данных (для удаления либо "до" в случае изменения редактируемой роли)</param>
        /// <param name="updatedRole">Роль на редактирование (может быть null в случае удаления роли)</param>
        private bool CheckRoleFunctions(Role currentRole, Role updatedRole)
        {
            var allRolesFunctionsIds = _functionService.GetAllRolesFunctionsIds();

            if (!HasAllRolesFunctions(currentRole, allRolesFunctionsIds) || (updatedRole != null && HasAllRolesFunctions(updatedRole, allRolesFunctionsIds)))
                return true;

            var filteredRoles = All().Where(r => r.RoleFunctions.Select(rf => rf.FunctionId).Count(f => allRolesFunctionsIds.Contains(f)) == allRolesFunctionsIds.Count() &&
                                                 (r.UserRoles.Count == 0 || r.UserRoles.Any(ur => ur.User.IsActive)));
            return filteredRoles.Count() > 1;
        }


        /// <inheritdoc/>
        public void Delete(Guid id)
        {
            if (!IsCentralDatabaseAccessable())
                throw new Exception("Отсутствует подключение к центральной БД.");

            var entity = BaseRepository.Find(id);
            if (entity == null)
                throw new Exception($"Не найдена запись role с идентификатором = {id}");

            if (!CheckRoleFunctions(entity, null))
            {
                throw new Exception("В системе должна быть хотя бы одна роль с функциями управления ролями.");
            }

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

        /// <summary>
        /// Проверяет уникальность наименования
        /// </summary>
        /// <param name="name">Наименование</param>
        /// <param name="id">Id роли (null для новых ролей на создание)</param>
        public bool IsNameUnique(Guid? id, string name)
        {
            return !BaseRepository.All().ToList().Any(u =>
                (!id.HasValue || u.Id != id.Value)
                && u.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
