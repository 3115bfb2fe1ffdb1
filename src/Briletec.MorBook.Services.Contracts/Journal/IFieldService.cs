/*
 * Adds a parameterless Synchronization call to the generic field contract.
 */
using Briletec.MorBook.Domain.Entities.JournalEntities;

namespace Briletec.MorBook.Services.Contracts.Journal
{
    public interface IFieldService : IBaseService<Field>
    {
        void Synchronization();
    }
}
