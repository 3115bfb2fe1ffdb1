using FluentMigrator;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Announcers;
using FluentMigrator.Runner.Generators.SQLite;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.Processors;
using FluentMigrator.Runner.Processors.SQLite;
using FluentMigrator.Runner.Processors.SqlServer;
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
                string catalogLiteral = initialCatalog.Replace("'", "''");
                string catalogIdentifier = initialCatalog.Replace("]", "]]");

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

            using (var processor = GetMigrationProcessor(database))
            {
                ConsoleAnnouncer consoleAnnouncer = new ConsoleAnnouncer()
                {
                    ShowSql = true
                };
                RunnerContext context = new RunnerContext(consoleAnnouncer)
                {
                    AllowBreakingChange = true,
                    Namespace = $"Briletec.MorBook.Migrations.{database.Context}"
                };

                FluentMigrator.Runner.MigrationRunner migrationRunner = new FluentMigrator.Runner.MigrationRunner(typeof(Common.Init).Assembly, context, processor);
                migrationRunner.MigrateUp();
            }
        }

        [System.Obsolete]
        static IMigrationProcessor GetMigrationProcessor(DatabaseConfiguration configuration)
        {
            ProcessorOptions options = new ProcessorOptions();

            ConsoleAnnouncer consoleAnnouncer = new ConsoleAnnouncer()
            {
                ShowSql = true
            };

            if (configuration.Type == DatabaseType.Sqlite)
            {
                SQLiteProcessorFactoryParseViaFramework sqliteProcessorFactory = new SQLiteProcessorFactoryParseViaFramework();
                return sqliteProcessorFactory.Create(configuration.ConnectionString, consoleAnnouncer, options);
            }
            else
            {
                SqlServerProcessorFactory sqlServerProcessorFactory = new SqlServerProcessorFactory();
                return sqlServerProcessorFactory.Create(configuration.ConnectionString, consoleAnnouncer, options);
            }
        }
    }

    /// <summary>
    /// Factory to allow for correct connection handling - because FluentMigrator can't parse SQLite connection strings
    /// </summary>
    [System.Obsolete]
    public class SQLiteProcessorFactoryParseViaFramework : SQLiteProcessorFactory
    {
        [System.Obsolete]
        public override IMigrationProcessor Create(string connectionString, IAnnouncer announcer, IMigrationProcessorOptions options)
        {
            var factory = new SQLiteDbFactory();
            var connection = new SQLiteConnection(connectionString, true); // parseViaFramework: the connection string is parsed by the framework

            return new SQLiteProcessor(connection, new SQLiteGenerator(), announcer, options, factory, new SQLiteQuoter());
        }
    }

}
