/*
 * Keeps one stored sync timestamp in the LastSyncedDateTime set of CommonContext, working directly
 * on that set instead of through BaseRepository and only ever reading or writing its first row.
 */
using System.Linq;
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace Briletec.MorBook.Core.Repositories
{
    public class LastSyncedDateTimeRepository : ILastSyncedDateTimeRepository
    {
        protected readonly CommonContext DbContext;
        protected readonly DbSet<LastSyncedDateTime> DbSet;

        public LastSyncedDateTimeRepository(CommonContext context)
        {
            DbContext = context;
            DbSet = DbContext.Set<LastSyncedDateTime>();
        }

        public LastSyncedDateTime AddOrUpdate(LastSyncedDateTime lastSyncedDateTime)
        {
            // Without ordering, the first row is whichever the database returns, and extra rows
            // are never touched.
            var savedLastSyncedDateTime = DbSet.FirstOrDefault();

            if (savedLastSyncedDateTime == null)
                savedLastSyncedDateTime = DbSet.Add(lastSyncedDateTime).Entity;
            else
            {
                // Only DateTime is copied onto the stored row; other values on the argument are
                // ignored.
                savedLastSyncedDateTime.DateTime = lastSyncedDateTime.DateTime;
                DbSet.Update(savedLastSyncedDateTime);
            }
            // Saves at once, which also flushes any other pending changes on the shared context.
            DbContext.SaveChanges();

            return savedLastSyncedDateTime;
        }

        /// <summary>
        /// Returns null while no timestamp has been stored.
        /// </summary>
        public LastSyncedDateTime Get()
        {
            return DbSet.FirstOrDefault();
        }

    }
}
