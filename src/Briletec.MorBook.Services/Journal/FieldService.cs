/*
 * Journal field service on the generic BaseService; its only addition casts the unit of work to
 * JournalUnitOfWork and forwards synchronization to its field repository.
 */
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Services.Contracts.Journal;

namespace Briletec.MorBook.Services.Journal
{
    public class FieldService : BaseService<Field>, IFieldService
    {
        public FieldService(JournalUnitOfWork unitOfWork) : base(unitOfWork)
        {

        }

        public void Synchronization()
        {
            ((JournalUnitOfWork)UnitOfWork).FieldRepository.Synchronization();
        }
    }
}
