namespace Briletec.MorBook.Domain.Entities.JournalEntities
{
    public class ReferenceData
    {
        public long Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
