/*
 * Adds a parameterless Synchronization call to the generic section contract.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;

namespace Briletec.MorBook.Services.Contracts.Journal
{
    public interface ISectionService : IBaseService<Section>
    {
        void Synchronization();
    }
}
