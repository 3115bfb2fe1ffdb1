/*
 * Exposes the generic BaseService operations for JournalSync entities, with data kept in the local
 * database through ILocalUnitOfWork.
 */
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;

namespace Briletec.MorBook.Services
{
    public class JournalSyncService : BaseService<JournalSync>, IJournalSyncService
    {
        public JournalSyncService(ILocalUnitOfWork localUnitOfWork) : base(localUnitOfWork, saveOnLocalDb: true)
        {
        }
    }
}
