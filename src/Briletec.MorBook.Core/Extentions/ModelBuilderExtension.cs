using System;
using System.Linq;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace Briletec.MorBook.Core.Extentions
{
    /// <summary>
    /// Начальные данные общей БД (те же строки, что в Common/SQL/Init.*.sql)
    /// </summary>
    public static class ModelBuilderExtension
    {
        public static readonly Guid AdminRoleId = new Guid("7F259E1E-15C2-4F3D-A848-C6F6FF89F738");
        public static readonly Guid AdminUserId = new Guid("26491C92-9FB0-4E04-9171-AB661501834A");

        /// <summary>
        /// Заполняет модель начальными данными: настройки, функции, роль и пользователь администратора
        /// </summary>
        public static void Seed(this ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Setting>().HasData(
                new Setting { Id = new Guid("64BFB1C7-60AE-46B2-9441-9A365345A531"), Code = "UNC_PATH", Description = "Путь до корневого каталога (или конфигурационного файла) центральной базы данных", Value = "", SettingType = SettingType.String },
                new Setting { Id = new Guid("320FA2F0-8C84-44F4-94CE-D5D03C646C5D"), Code = "SIGNATURE_IMG_WIDTH", Description = "Ширина изображения подписи (пикс.)", Value = "100", SettingType = SettingType.Int },
                new Setting { Id = new Guid("1540CBBB-9C10-4F13-AFC0-7BD361560AA3"), Code = "SIGNATURE_IMG_HEIGHT", Description = "Высота изображения подписи (пикс.)", Value = "50", SettingType = SettingType.Int });

            var journalsFunctionId = new Guid("DF8C590A-F913-4476-974D-464A555BBB24");
            var archiveFunctionId = new Guid("467A50B0-25C9-4F04-899E-E3CA42E87D02");
            var functions = new[]
            {
                new Function { Id = journalsFunctionId, Code = "JOURNALS", Description = "Просмотр списка журналов", Group = "JOURNALS" },
                new Function { Id = new Guid("3F76E415-688C-463A-9B86-1D658C2B50F3"), Code = "PRINT_JOURNAL", Description = "Печать журнала", FunctionId = journalsFunctionId, Group = "JOURNALS" },
                new Function { Id = archiveFunctionId, Code = "ARCHIVE", Description = "Просмотр архива журналов", Group = "ARCHIVE" },
                new Function { Id = new Guid("94AC108B-7C26-4633-B86E-965227383C68"), Code = "PRINT_ARCHIVE", Description = "Печать архива", FunctionId = archiveFunctionId, Group = "ARCHIVE" },
                new Function { Id = new Guid("21998200-920E-495E-A72B-4F44866F8235"), Code = "ROLES", Description = "Управление ролями", Group = "ROLES" },
                new Function { Id = new Guid("93978F79-DA89-463A-A20C-0D0301F443C2"), Code = "USERS", Description = "Управление пользователями", Group = "ROLES" },
            };
            modelBuilder.Entity<Function>().HasData(functions);

            modelBuilder.Entity<Role>().HasData(new Role { Id = AdminRoleId, Name = "Администратор", Description = "Полный доступ ко всем функциям" });
            modelBuilder.Entity<RoleFunction>().HasData(functions.Select(f => new RoleFunction { RoleId = AdminRoleId, FunctionId = f.Id }).ToArray());

            modelBuilder.Entity<User>().HasData(new User
            {
                Id = AdminUserId,
                Login = "admin",
                IsActive = true,
                Password = "21232f297a57a5a743894a0e4a801fc3",
                Name = "Администратор",
                Organization = "Briletec",
                Description = "Администратор системы"
            });
            modelBuilder.Entity<UserRole>().HasData(new UserRole { UserId = AdminUserId, RoleId = AdminRoleId });
        }
    }
}
