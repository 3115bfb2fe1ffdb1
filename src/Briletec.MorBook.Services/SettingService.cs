/*
 * Reads and updates application settings stored through the local unit of work, keyed by code.
 * Lookups return null for unknown codes, and the UNC_PATH setting also gives the location of the
 * central database. Update saves a change only after, for UNC_PATH, the central database has been
 * migrated at the new location.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Migrations;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.Contracts;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Services.Contracts;
using Briletec.MorBook.Services.Exceptions;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Сервис работы с настройками
    /// </summary>
    public class SettingService : BaseService<Setting>, ISettingService
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        public SettingService(ILocalUnitOfWork localUnitOfWork) : base(localUnitOfWork, null, true) { }

        /// <summary>
        /// Ищет настройку по коду
        /// </summary>
        public string Find(string code)
        {
            var setting = ((ISettingRepository)BaseRepository).Find(code);
            return setting?.Value;
        }

        /// <summary>
        /// Ищет UNC-путь настройку системы и возвращает папку
        /// </summary>
        public string GetUncPathToCentralDb()
        {
            // A path naming a file yields the folder that contains it; a missing setting gives a
            // null path, which neither check accepts, so it ends in BusinessLogicException.
            string path = GetUncPath();
            if (File.Exists(path))
            {
                var fileInfo = new FileInfo(path);
                return fileInfo.DirectoryName;
            }
            else if (Directory.Exists(path))
            {
                return path;
            }
            else
                throw new BusinessLogicException($"Сетевой путь '{path}' не найден. Проверьте настройки соединения.");
        }

        /// <summary>
        /// Ищет UNC-путь настройку системы
        /// </summary>
        public string GetUncPath()
        {
            var setting = ((ISettingRepository)BaseRepository).Find("UNC_PATH");
            return setting?.Value;
        }

        public int GetSignatureImageWidth()
        {
            // Int32.Parse throws when the setting is missing or not a whole number.
            return Int32.Parse(Find("SIGNATURE_IMG_WIDTH"));
        }

        public int GetSignatureImageHeight()
        {
            return Int32.Parse(Find("SIGNATURE_IMG_HEIGHT"));
        }

        /// <summary>
        /// Обновляет запись
        /// </summary>
        /// <param name="dto">Объект для обновления</param>
        public override Setting Update(Setting dto)
        {
            var updatedSetting = BaseRepository.Update(dto);

            // Changing UNC_PATH migrates the central database at the new value; an
            // ApplicationException keeps only its message, while other errors are wrapped with the
            // original as inner exception.
            if (updatedSetting.Code == "UNC_PATH")
            {
                try
                {
                    DatabaseConfiguration dbConfiguration = DbConfigurationManager.GetCentralCommonDbConfiguration(updatedSetting.Value);
                    MigrationRunner.MigrateUp(dbConfiguration);
                }
                catch (ApplicationException e)
                {
                    throw new BusinessLogicException(e.Message);
                }
                catch (Exception e)
                {
                    throw new BusinessLogicException("Ошибка при создании ЦБД.", e);
                }
            }

            // Save runs only when the migration succeeded or was not needed; on failure the
            // exception leaves before anything is saved here.
            UnitOfWork.Save();
            return updatedSetting;
        }
    }
}
