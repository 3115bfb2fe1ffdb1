/*
 * Repository for JournalUserSetting entities; unlike its siblings, it accepts any EF Core
 * DbContext rather than CommonContext and hands it to BaseRepository.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Briletec.MorBook.Core.Repositories
{
    public class JournalUserSettingRepository : BaseRepository<JournalUserSetting>, IJournalUserSettingRepository
    {
        public JournalUserSettingRepository(DbContext context) : base(context)
        {

        }
    }
}
