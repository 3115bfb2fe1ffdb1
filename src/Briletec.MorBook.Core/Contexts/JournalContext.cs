/*
 * Entity Framework Core context for a journal database holding fields, field values and sections.
 * Construction runs migrations under a process-wide lock. SaveChanges stamps creation and change
 * times on syncable entities and then saves, turning a concurrency conflict into a result of zero.
 */
using Briletec.MorBook.Core.Configuration.Journal;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Migrations;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace Briletec.MorBook.Core.Contexts
{
    public sealed class JournalContext : DbContext
    {
        /// <summary>
        /// Static, so every instance shares it and migrations from contexts constructed at the same
        /// time run one after another.
        /// </summary>
        private static readonly object lockObj = new object();
        public DbSet<Field> Fields { get; set; }
        public DbSet<FieldValue> FieldValues { get; set; }
        public DbSet<Section> Sections { get; set; }

        /// <summary>
        /// When true, SetTimeStamps leaves CreatedAt and ChangedAt exactly as the caller set them.
        /// </summary>
        public bool KeepTimeStamps { get; set; }

        public JournalContext(DatabaseConfiguration configuration)
            : base(configuration.GetDbContextOptions())
        {
            lock (lockObj)
            {
                MigrationRunner.MigrateUp(configuration);
            }
        }

        public override int SaveChanges()
        {
            SetTimeStamps();

            try
            {
                return base.SaveChanges();
            }
            catch (DbUpdateConcurrencyException)
            {
                return 0;
            }
        }

        private void SetTimeStamps()
        {
            if (KeepTimeStamps)
                return;

            // One UTC instant is used for every entry in the same save, so entities added together
            // get identical times.
            DateTime nowUtc = DateTime.UtcNow;
            // Both lists are materialized before any timestamp is written.
            var addedEntries = ChangeTracker.Entries().Where(x => x.State == EntityState.Added).ToList();
            var changedEntries = ChangeTracker.Entries().Where(x => x.State == EntityState.Modified).ToList();

            // New syncable entities get the same value for CreatedAt and ChangedAt.
            foreach (var added in addedEntries.Where(x => x.Entity is SyncableEntity))
            {
                if (!(added.Entity is SyncableEntity entity))
                    continue;

                entity.CreatedAt = nowUtc;
                entity.ChangedAt = nowUtc;
            }

            foreach (var changed in changedEntries.Where(x => x.Entity is SyncableEntity))
            {
                // Modified field values with a nonzero Row keep their previous ChangedAt. For
                // example, a value edited in row 3 is saved without a new change time, while a row
                // 0 value gets nowUtc.
                if ((changed.Entity is FieldValue fieldValue) && (fieldValue.Row != 0))
                    continue;

                ((SyncableEntity)changed.Entity).ChangedAt = nowUtc;
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new FieldConfiguration());
            modelBuilder.ApplyConfiguration(new FieldValueConfiguration());
            modelBuilder.ApplyConfiguration(new SectionConfiguration());
        }
    }
}
