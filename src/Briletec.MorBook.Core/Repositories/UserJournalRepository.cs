/*
 * Repository for UserJournal link entities on the common context, relying entirely on inherited
 * BaseRepository members.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Core.Repositories
{
    public class UserJournalRepository : BaseRepository<UserJournal>, IUserJournalRepository
    {
        public UserJournalRepository(CommonContext context) : base(context)
        {
        }
    }
}
