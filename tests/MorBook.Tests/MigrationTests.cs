using Briletec.MorBook.Migrations;
using Microsoft.Data.Sqlite;
using System;
using System.IO;
using Xunit;

namespace Briletec.MorBook.Tests
{
    /// <summary>
    /// Проверка миграций: схема, поздние столбцы, начальные данные, повторный запуск
    /// </summary>
    public class MigrationTests
    {
        private static object Scalar(string connectionString, string sql)
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            return command.ExecuteScalar();
        }

        private static long Count(string connectionString, string sql) => (long)Scalar(connectionString, sql);

        [Fact]
        public void MigrateUp_CreatesSchemaAndSeed_AndIsRepeatable()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "morbook-migr-" + Guid.NewGuid())).FullName;
            var common = new DatabaseConfiguration { ConnectionString = $"Data Source={Path.Combine(folder, "common.db")}", Type = DatabaseType.Sqlite, Context = DatabaseContext.Common };
            var journal = new DatabaseConfiguration { ConnectionString = $"Data Source={Path.Combine(folder, "journal.db")}", Type = DatabaseType.Sqlite, Context = DatabaseContext.Journal };

            MigrationRunner.MigrateUp(common);
            MigrationRunner.MigrateUp(journal);

            var c = common.ConnectionString;
            foreach (var table in new[] { "Roles", "RoleFunctions", "UserRole", "Users", "Journals", "UserJournal", "JournalUserSetting", "Licenses", "TemplateField", "TemplateSection", "Templates", "LicenseTemplate", "ExcelSources", "References", "FieldReference", "Settings", "Functions", "JournalSyncs", "LastSyncedDateTime" })
                Assert.Equal(1L, Count(c, $"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '{table}'"));
            Assert.Equal(1L, Count(c, "SELECT COUNT(*) FROM pragma_table_info('Templates') WHERE name = 'FileContent'"));
            Assert.Equal(1L, Count(c, "SELECT COUNT(*) FROM pragma_table_info('ExcelSources') WHERE name = 'FileContent'"));
            Assert.Equal("", Scalar(c, "SELECT Value FROM Settings WHERE Id = '64BFB1C7-60AE-46B2-9441-9A365345A531' AND Code = 'UNC_PATH'"));
            Assert.Equal("100", Scalar(c, "SELECT Value FROM Settings WHERE Code = 'SIGNATURE_IMG_WIDTH'"));
            Assert.Equal(1L, Count(c, "SELECT COUNT(*) FROM Users WHERE Login = 'admin' AND Password = '21232f297a57a5a743894a0e4a801fc3' AND IsActive = 1"));
            Assert.Equal(Count(c, "SELECT COUNT(*) FROM Functions"), Count(c, "SELECT COUNT(*) FROM RoleFunctions rf JOIN UserRole ur ON ur.RoleId = rf.RoleId JOIN Users u ON u.Id = ur.UserId WHERE u.Login = 'admin'"));
            Assert.Equal(2L, Count(c, "SELECT COUNT(*) FROM Functions WHERE \"Group\" = 'ROLES'"));

            var j = journal.ConnectionString;
            foreach (var table in new[] { "Sections", "Fields", "FieldValues" })
                Assert.Equal(1L, Count(j, $"SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = '{table}'"));
            Assert.Equal(1L, Count(j, "SELECT COUNT(*) FROM pragma_table_info('FieldValues') WHERE name = 'UniqRowId'"));

            var counts = $"{Count(c, "SELECT COUNT(*) FROM Settings")}/{Count(c, "SELECT COUNT(*) FROM Functions")}/{Count(c, "SELECT COUNT(*) FROM Users")}";
            MigrationRunner.MigrateUp(common);
            MigrationRunner.MigrateUp(journal);
            Assert.Equal(counts, $"{Count(c, "SELECT COUNT(*) FROM Settings")}/{Count(c, "SELECT COUNT(*) FROM Functions")}/{Count(c, "SELECT COUNT(*) FROM Users")}");
            Assert.Equal("3/6/1", counts);
        }
    }
}
