using Briletec.MorBook.Domain.Entities;
using System.Linq;

namespace Briletec.MorBook.Core.Contracts
{
    /// <summary>
    /// Репозиторий лицензий
    /// </summary>
    public interface ILicenseRepository
    {
        IQueryable<License> All();
        License Find(params object[] keyValues);
        License Add(License entity);
        License Update(License entity);
        void Delete(License entity);
    }

    /// <summary>
    /// Репозиторий настроек
    /// </summary>
    public interface ISettingRepository
    {
        /// <summary>
        /// Найти настройку по коду
        /// </summary>
        Setting Find(string code);
    }

    /// <summary>
    /// Репозиторий даты последней синхронизации
    /// </summary>
    public interface ILastSyncedDateTimeRepository
    {
        LastSyncedDateTime AddOrUpdate(LastSyncedDateTime lastSyncedDateTime);
        LastSyncedDateTime Get();
    }

    /// <summary>Репозиторий справочников</summary>
    public interface IReferenceRepository { }
    /// <summary>Репозиторий синхронизации журналов</summary>
    public interface IJournalSyncRepository { }
    /// <summary>Репозиторий связей полей шаблона со справочниками</summary>
    public interface IFieldReferenceRepository { }
    /// <summary>Репозиторий источников Excel</summary>
    public interface IExcelSourceRepository { }
    /// <summary>Репозиторий функций ролей</summary>
    public interface IRoleFunctionRepository { }
    /// <summary>Репозиторий журналов</summary>
    public interface IJournalRepository { }
    /// <summary>Репозиторий функций</summary>
    public interface IFunctionRepository { }
    /// <summary>Репозиторий пользовательских настроек журналов</summary>
    public interface IJournalUserSettingRepository { }
    /// <summary>Репозиторий ролей пользователей</summary>
    public interface IUserRoleRepository { }
    /// <summary>Репозиторий полей шаблона</summary>
    public interface ITemplateFieldRepository { }
    /// <summary>Репозиторий журналов пользователей</summary>
    public interface IUserJournalRepository { }
    /// <summary>Репозиторий ролей</summary>
    public interface IRoleRepository { }
    /// <summary>Репозиторий пользователей</summary>
    public interface IUserRepository { }
    /// <summary>Репозиторий секций шаблона</summary>
    public interface ITemplateSectionRepository { }
    /// <summary>Репозиторий шаблонов</summary>
    public interface ITemplateRepository { }
}
