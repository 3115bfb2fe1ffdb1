/*
 * Seeds sections between a local and a central journal database in both directions, copying all
 * sections from one side only when the other side has none. Local to central runs before central
 * to local, so a single filled side ends up copied to the empty one.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Contracts.Journal;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories.Journal
{
    public class SectionRepository : BaseRepository<Section>, ISectionRepository
    {
        protected readonly JournalContext CentralDbcontext;
        protected readonly JournalContext LocalDbContext;
        public SectionRepository(JournalContext context, JournalContext centralDbcontext) : base(context)
        {
            CentralDbcontext = centralDbcontext;
            LocalDbContext = context;
        }
        public void Synchronization()
        {
            Synchronization(LocalDbContext, CentralDbcontext);
            Synchronization(CentralDbcontext, LocalDbContext);
        }
        private void Synchronization(JournalContext sourceContext, JournalContext destinationContext)
        {
            var destinationSections = destinationContext.Sections.ToList();
            // Any existing section in the destination skips the copy entirely, and if both sides
            // are empty nothing happens.
            if (destinationSections.Count == 0)
            {
                var sourceSections = sourceContext.Sections.ToList();
                destinationContext.Sections.AddRange(sourceSections);
                destinationContext.SaveChanges();
            }
        }
    }
}
