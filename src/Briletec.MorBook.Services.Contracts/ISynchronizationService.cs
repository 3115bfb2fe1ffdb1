/*
 * Reports on the central database, compares migrations, exposes database file details and runs
 * synchronization with LocalOptions.
 */
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts.DTO;

namespace Briletec.MorBook.Services.Contracts
{
    public interface ISynchronizationService
    {
        DbStateDto GetCentralDbState();
        bool IsMigrationsDifferent();
        bool Synchronize(LocalOptions options);
        DbInformationDto GetDbInformationDto();
    }
}
