namespace Briletec.MorBook.Domain.Enums
{
    public enum SynchronizationStatus
    {
        Success = 1,
        Error = 2,
        NewJournal = 3,
        Warning = NewJournal,
        CloseJournal = NewJournal
    }
}
