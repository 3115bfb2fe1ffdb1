using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

namespace Briletec.MorBook.Migrations
{
    public static class MigrationRunner
    {
        public static void MigrateUp(DatabaseConfiguration database)
        {
            UpdateDatabase(database);
        }

        static void UpdateDatabase(DatabaseConfiguration database)
        {
            if (database.Type == DatabaseType.SqlServer)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(database.ConnectionString);
                string initialCatalog = builder.InitialCatalog;
                // The catalog name needs two escapes: doubled quotes for the literal compared
                // against sys.databases, and doubled ] for the bracketed identifier. For example,
                // a'b]c becomes 'a''b]c' and [a'b]]c].
                string catalogLiteral = initialCatalog.Replace("'", "''");
                string catalogIdentifier = initialCatalog.Replace("]", "]]");

                // The existence check must connect to master, because the target catalog may not
                // exist yet.
                builder.InitialCatalog = "master";
                string masterConnectionString = builder.ToString();

                using (SqlConnection connection = new SqlConnection(masterConnectionString))
                using (SqlCommand command = new SqlCommand($@"IF NOT EXISTS (SELECT * FROM sys.databases WHERE name = '{catalogLiteral}')
                                                   BEGIN
                                                     CREATE DATABASE [{catalogIdentifier}];
                                                   END;", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder(database.ConnectionString);

                if (!File.Exists(builder.DataSource))
                {
                    // GetDirectoryName returns an empty string for a bare file name, so
                    // CreateDirectory is skipped and the file is created relative to the working
                    // directory.
                    string directory = Path.GetDirectoryName(builder.DataSource);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    SQLiteConnection.CreateFile(builder.DataSource);
                }
                using (var connection = new SQLiteConnection(database.ConnectionString, true))
                using (var command = new SQLiteCommand("PRAGMA encoding='UTF-8'; PRAGMA journal_mode=DELETE;", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }

            IServiceProvider serviceProvider = new ServiceCollection()
                .AddFluentMigratorCore()
                .ConfigureRunner(builder =>
                {
                    if (database.Type == DatabaseType.Sqlite)
                        builder.AddSQLite();
                    else
                        builder.AddSqlServer();
                    builder.WithGlobalConnectionString(database.ConnectionString)
                        .ScanIn(typeof(Common.Init).Assembly).For.Migrations();
                })
                .AddLogging(logging => logging.AddFluentMigratorConsole())
                .Configure<RunnerOptions>(options => options.AllowBreakingChange = true)
                .Configure<TypeFilterOptions>(options => options.Namespace = $"Briletec.MorBook.Migrations.{database.Context}")
                .BuildServiceProvider(false);

            using (IServiceScope scope = serviceProvider.CreateScope())
            {
                IMigrationRunner migrationRunner = scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
                // Applies, in ascending version order, each filtered migration whose version is
                // not yet recorded in the version table.
                migrationRunner.MigrateUp();
            }
        }
    }
}
