namespace Briletec.MorBook.Domain.SearchCriteria
{
    public class JournalSearchCriteria
    {
        public bool IsAll { get; set; }
        public bool IsArchive { get; set; }
        public string UserId { get; set; }
    }
}
