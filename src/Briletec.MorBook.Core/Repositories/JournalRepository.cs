/*
 * Repository for Domain.Entities.Journal entities; it adds no members and passes the CommonContext
 * to BaseRepository for its work.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class JournalRepository : BaseRepository<Domain.Entities.Journal>, IJournalRepository
    {
        public JournalRepository(CommonContext context) : base(context)
        {

        }
    }
}
