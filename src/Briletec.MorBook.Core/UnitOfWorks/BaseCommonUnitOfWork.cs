using Briletec.MorBook.Core.Contexts;
using Briletec.MorBook.Core.Extentions;
using Briletec.MorBook.Core.Repositories;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Migrations;
using System;
using System.Collections.Generic;
using System.IO;

namespace Briletec.MorBook.Core.UnitOfWorks
{
    /// <summary>
    /// Базовая единица работы с общей БД (локальной или центральной)
    /// </summary>
    public abstract class BaseCommonUnitOfWork : BaseUnitOfWork
    {
        private static readonly HashSet<string> MigratedDatabases = new HashSet<string>();

        private static readonly Dictionary<Type, Func<CommonContext, object>> Factories = new Dictionary<Type, Func<CommonContext, object>>
        {
            [typeof(User)] = c => new UserRepository(c),
            [typeof(Role)] = c => new RoleRepository(c),
            [typeof(UserRole)] = c => new UserRoleRepository(c),
            [typeof(UserJournal)] = c => new UserJournalRepository(c),
            [typeof(Function)] = c => new FunctionRepository(c),
            [typeof(RoleFunction)] = c => new RoleFunctionRepository(c),
            [typeof(Setting)] = c => new SettingRepository(c),
            [typeof(Journal)] = c => new JournalRepository(c),
            [typeof(JournalSync)] = c => new JournalSyncRepository(c),
            [typeof(JournalUserSetting)] = c => new JournalUserSettingRepository(c),
            [typeof(Template)] = c => new TemplateRepository(c),
            [typeof(TemplateSection)] = c => new TemplateSectionRepository(c),
            [typeof(TemplateField)] = c => new TemplateFieldRepository(c),
            [typeof(License)] = c => new LicenseRepository(c),
            [typeof(Reference)] = c => new ReferenceRepository(c),
            [typeof(FieldReference)] = c => new FieldReferenceRepository(c),
            [typeof(ExcelSource)] = c => new ExcelSourceRepository(c),
        };

        /// <summary>
        /// Строка подключения к используемой БД
        /// </summary>
        protected string ConnectionString { get; set; }

        protected override object CreateRepository(Type entityType) =>
            Factories.TryGetValue(entityType, out var factory) ? factory((CommonContext)Context) : null;

        /// <summary>
        /// Строка подключения к используемой БД
        /// </summary>
        public string GetConnectionString() => ConnectionString;

        /// <summary>
        /// Отличаются ли миграции БД от миграций программы
        /// </summary>
        public bool IsMigrationsDifferent() => Context.IsMigrationsDifferent().Result;

        /// <summary>
        /// Конфигурация локальной общей БД; при первом обращении к ней БД создаётся и мигрируется
        /// </summary>
        public static DatabaseConfiguration MigrateLocalDatabase()
        {
            var configuration = DbConfigurationManager.GetLocalCommonDbConfiguration();
            lock (MigratedDatabases)
            {
                if (MigratedDatabases.Add(configuration.ConnectionString))
                    MigrationRunner.MigrateUp(configuration);
            }
            return configuration;
        }

        /// <summary>
        /// Контекст локальной общей БД (при первом обращении БД создаётся и мигрируется)
        /// </summary>
        protected static CommonContext CreateLocalContext(out string connectionString)
        {
            var configuration = MigrateLocalDatabase();
            connectionString = configuration.ConnectionString;
            return new CommonContext(configuration);
        }

        /// <summary>
        /// Путь к центральной БД (настройка UNC_PATH локальной БД)
        /// </summary>
        protected static string GetUncPath(CommonContext localContext) => new SettingRepository(localContext).Find("UNC_PATH")?.Value;

        /// <summary>
        /// Контекст центральной общей БД или null, если она недоступна
        /// </summary>
        protected static CommonContext CreateCentralContext(string uncPath, out string connectionString, out string error)
        {
            connectionString = null;
            error = null;
            if (string.IsNullOrWhiteSpace(uncPath) || !Directory.Exists(uncPath) && !File.Exists(uncPath))
            {
                error = "Путь к центральной базе данных не задан или не найден.";
                return null;
            }
            try
            {
                var configuration = DbConfigurationManager.GetCentralCommonDbConfiguration(uncPath);
                var context = new CentralCommonContext(configuration);
                if (context.IsDatabaseAccessible())
                {
                    connectionString = configuration.ConnectionString;
                    return context;
                }
                context.Dispose();
                error = "Центральная база данных недоступна.";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            return null;
        }
    }
}
