/*
 * Repository for FieldReference entities; it adds no members and hands the CommonContext to
 * BaseRepository for all data access.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class FieldReferenceRepository : BaseRepository<FieldReference>, IFieldReferenceRepository
    {
        public FieldReferenceRepository(CommonContext context) : base(context)
        {

        }
    }
}
