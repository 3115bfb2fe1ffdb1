using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Domain.Entities
{
    public class Journal : ModifiedEntity
    {
        public int PartNumber { get; set; } = 1;

        public DateTime StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public bool IsArchive { get; set; }

        public string DbFileNameHash { get; set; }

        public string ScanFileName { get; set; }

        public string Subtype { get; set; }

        public Guid TemplateId { get; set; }

        public virtual Template Template { get; set; }

        public virtual ICollection<UserJournal> UserJournals { get; set; } = new List<UserJournal>();

        public virtual ICollection<JournalUserSetting> JournalUserSettings { get; set; } = new List<JournalUserSetting>();
    }
}
