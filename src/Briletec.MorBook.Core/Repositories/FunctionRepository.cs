/*
 * Repository for Function entities; it adds nothing of its own and passes the CommonContext to
 * BaseRepository.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class FunctionRepository : BaseRepository<Function>, IFunctionRepository
    {
        public FunctionRepository(CommonContext context) : base(context)
        {

        }
    }
}
