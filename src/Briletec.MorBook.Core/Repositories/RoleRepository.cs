/*
 * Updates a stored role from an incoming one, replacing its function links and copying its name
 * and description.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories
{
    public class RoleRepository : BaseRepository<Role>, IRoleRepository
    {
        public RoleRepository(CommonContext context) : base(context)
        {
        }
        public Role Update(Role role, Role model)
        {
            // A new RoleFunction is built for each function id in role, tied to role.Id, and
            // matched against model's links by FunctionId.
            DbContext.TryUpdateManyToMany(model.RoleFunctions, role.RoleFunctions.Select(t => t.FunctionId)
                .Select(x => new RoleFunction
                {
                    FunctionId = x,
                    RoleId = role.Id,
                }), x => x.FunctionId);

            model.Name = role.Name;
            model.Description = role.Description;
            // Update marks the tracked model as modified; the caller still has to save the
            // context.
            return DbSet.Update(model).Entity;
        }

    }
}
