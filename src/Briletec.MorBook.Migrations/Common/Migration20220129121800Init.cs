/*
 * Creates the Common schema from SQL scripts found under the application's base directory, so
 * those files must be deployed next to the binaries. SQL Server always runs its script. SQLite
 * runs its script only when the database has no __EFMigrationsHistory table, and on Windows it
 * then copies the registry Database value into a settings row. The final description update runs
 * on every SQLite database.
 */
using FluentMigrator;
using Microsoft.Win32;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Briletec.MorBook.Migrations.Common
{
    [Migration(20220129121800)]
    public class Init : Migration
    {
        public override void Up()
        {
            IfDatabase("sqlserver").Execute.Script(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common/SQL/Init.sqlserver.sql"));
            if (!Schema.Table("__EFMigrationsHistory").Exists())
            {
                IfDatabase("sqlite").Execute.Script(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Common/SQL/Init.sqlite.sql"));

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    string database = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\MORBOOK", "Database", "");
                    // Doubling single quotes keeps the value a valid SQL string literal. A missing
                    // registry key makes GetValue return null, which interpolates as an empty
                    // string, so Value becomes ''.
                    string databaseLiteral = database?.Replace("'", "''");
                    IfDatabase("sqlite").Execute.Sql($"UPDATE Settings SET Value = '{databaseLiteral}' WHERE Id = '64BFB1C7-60AE-46B2-9441-9A365345A531'");
                }
            }

            IfDatabase("sqlite").Execute.Sql("UPDATE Settings SET Description = 'Путь до корневого каталога (или конфигурационного файла) центральной базы данных' WHERE Id = '64BFB1C7-60AE-46B2-9441-9A365345A531'");
        }
        public override void Down()
        {
        }
    }
}
