/*
 * Exposes the generic BaseService operations for JournalUserSetting entities, with saves going
 * through IUnitOfWork rather than the local database.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class JournalUserSettingService : BaseService<JournalUserSetting>, IJournalUserSettingService
    {
        public JournalUserSettingService(IUnitOfWork unitOfWork) : base(unitOfWork, saveOnLocalDb: false)
        {
        }
    }
}
