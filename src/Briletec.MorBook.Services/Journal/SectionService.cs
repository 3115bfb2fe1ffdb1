/*
 * Section service whose All result is ordered by section Number; synchronization is forwarded to
 * the journal unit of work's section repository.
 */
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Services.Contracts.Journal;
using System.Linq;

namespace Briletec.MorBook.Services.Journal
{
    public class SectionService : BaseService<Section>, ISectionService
    {
        public SectionService(JournalUnitOfWork unitOfWork) : base(unitOfWork)
        {

        }

        /// <summary>
        /// Declared with new, so callers holding a base-typed reference get the unordered base
        /// result.
        /// </summary>
        public new IQueryable<Section> All()
        {
            return base.All().OrderBy(t => t.Number);
        }

        public void Synchronization()
        {
            ((JournalUnitOfWork)UnitOfWork).SectionRepository.Synchronization();
        }
    }
}
