/*
 * Extends the generic journal contract with explicit transaction calls, per-user journal settings,
 * closing, synchronization, and several ways to create a journal: from a template, as a copy, or
 * as a subtype.
 */
using System;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts.DTO;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IJournalService : IBaseService<Domain.Entities.Journal>
    {
        void BeginTransaction();
        void EndTransaction();

        JournalUserSetting AddJournalUserSetting(JournalUserSetting entity);
        JournalUserSetting FindJournalUserSetting(Guid? id);
        /// <summary>
        /// Second lookup form for a user setting, found by the journal, section and user triple
        /// rather than by its own id.
        /// </summary>
        JournalUserSetting FindJournalUserSetting(Guid journalId, Guid sectionId, Guid userId);
        JournalUserSetting UpdateJournalUserSetting(JournalUserSetting entity);

        /// <summary>
        /// Takes a non-nullable Guid, unlike the inherited Find(Guid?).
        /// </summary>
        Domain.Entities.Journal FindAsNoTracking(Guid id);

        Domain.Entities.Journal Close(Domain.Entities.Journal journal);

        Domain.Entities.Journal CreateCopy(Domain.Entities.Journal newJournal);

        Domain.Entities.Journal Create(Template template, string subtype = null);

        Domain.Entities.Journal CreateSubtype(Domain.Entities.Journal newJournal, string subtype = null);

        /// <summary>
        /// Сихронизирует журнала
        /// </summary>
        /// <returns>Synchronization dto</returns>
        JournalSynchronization Synchronize(Guid id, string templatesFolderPath);
    }
}
