/*
 * Repository for Reference entities; it adds nothing and passes the CommonContext to
 * BaseRepository.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class ReferenceRepository : BaseRepository<Reference>, IReferenceRepository
    {
        public ReferenceRepository(CommonContext context) : base(context)
        {

        }

    }
}
