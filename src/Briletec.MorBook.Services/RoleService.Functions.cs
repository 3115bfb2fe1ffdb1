using System;
using System.Linq;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services
{
    public partial class RoleService
    {
        /// <summary>
        /// Есть ли у роли все функции управления ролями
        /// </summary>
        private static bool HasAllRolesFunctions(Role role, IQueryable<Guid> allRolesFunctionsIds)
        {
            var functionIds = role.RoleFunctions.Select(rf => rf.FunctionId).ToList();
            return allRolesFunctionsIds.ToList().All(functionIds.Contains);
        }
    }
}
