/*
 * Row describing a server database; JournalCount is set only when the schema check passes.
 */
using System;

namespace Briletec.MorBook.ConnectionManager.Domain
{
    public class DatabaseRecord
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public int? JournalCount { get; set; }

        public DateTime CreationDate { get; set; }
    }
}
