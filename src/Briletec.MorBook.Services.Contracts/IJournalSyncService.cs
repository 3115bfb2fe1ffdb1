using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Сервис дат синхронизации журналов (локальная БД)
    /// </summary>
    public interface IJournalSyncService : IBaseService<JournalSync>
    {
    }
}
