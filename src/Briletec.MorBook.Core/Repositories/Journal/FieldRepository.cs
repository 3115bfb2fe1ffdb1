/*
 * Copies field definitions between a local and a central journal database, but only into a side
 * that has no fields yet. Field values are dropped before the copy, so only the field rows move.
 * FieldValueRepository keeps the same pair of contexts but adds no synchronization.
 */
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Core.Contracts.Journal;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace Briletec.MorBook.Core.Repositories.Journal
{
    public class FieldRepository : BaseRepository<Field>, IFieldRepository
    {
        protected readonly JournalContext CentralDbcontext;
        protected readonly JournalContext LocalDbContext;
        public FieldRepository(JournalContext context, JournalContext centralDbcontext) : base(context)
        {
            CentralDbcontext = centralDbcontext;
            LocalDbContext = context;
        }

        public void Synchronization()
        {
            // Local to central runs first. If only local has fields, central is filled, and the
            // second pass then finds local non-empty and does nothing.
            Synchronization(LocalDbContext, CentralDbcontext);
            Synchronization(CentralDbcontext, LocalDbContext);
        }

        public void Synchronization(JournalContext sourceContext, JournalContext destinationContext)
        {
            // A destination with any field at all is left untouched, so this seeds a side rather
            // than merging two sides.
            var destinationFields = destinationContext.Fields.AsNoTracking().ToList();
            if (destinationFields.Count == 0)
            {
                // Values are loaded and then cleared so the added fields carry no child rows into
                // the destination; AsNoTracking keeps the source context from tracking these
                // objects.
                var sourceFields = sourceContext.Fields.Include(t => t.Values).AsNoTracking().ToList();
                foreach (var field in sourceFields)
                {
                    field.Values.Clear();
                }
                destinationContext.Fields.AddRange(sourceFields);
                destinationContext.SaveChanges();
            }
        }
    }
    public class FieldValueRepository : BaseRepository<FieldValue>
    {
        public readonly JournalContext CentralDbcontext;
        public readonly JournalContext LocalDbContext;
        public FieldValueRepository(JournalContext context, JournalContext centralDbcontext) : base(context)
        {
            CentralDbcontext = centralDbcontext;
            LocalDbContext = context;
        }
    }
}
