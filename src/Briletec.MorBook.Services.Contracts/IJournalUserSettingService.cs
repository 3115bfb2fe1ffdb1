using Briletec.MorBook.Domain.Entities;

namespace Briletec.MorBook.Services.Contracts
{
    /// <summary>
    /// Сервис пользовательских настроек журналов
    /// </summary>
    public interface IJournalUserSettingService : IBaseService<JournalUserSetting>
    {
    }
}
