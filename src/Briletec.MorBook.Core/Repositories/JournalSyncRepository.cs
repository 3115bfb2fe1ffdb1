/*
 * Repository for JournalSync entities; it adds no members of its own and passes the CommonContext
 * to BaseRepository.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class JournalSyncRepository : BaseRepository<JournalSync>, IJournalSyncRepository
    {
        public JournalSyncRepository(CommonContext context) : base(context)
        {

        }

    }
}
