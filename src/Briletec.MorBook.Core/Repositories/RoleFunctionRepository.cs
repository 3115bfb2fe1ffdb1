/*
 * Repository for RoleFunction entities; it adds no members and passes the CommonContext to
 * BaseRepository for data access.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class RoleFunctionRepository : BaseRepository<RoleFunction>, IRoleFunctionRepository
    {
        public RoleFunctionRepository(CommonContext context) : base(context)
        {

        }
    }
}
