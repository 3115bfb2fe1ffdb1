using Briletec.MorBook.Migrations;
using Faithlife.Utility.Dapper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Runtime.InteropServices;

namespace Briletec.MorBook.Core.Extentions
{
	public static class DbConfigurationManager
	{
		public const string CommonDbName = "common";

		/// <summary>
		/// Get DB configuration for local common DB.
		/// </summary>
		/// <returns>The database configuration.</returns>
		public static DatabaseConfiguration GetLocalCommonDbConfiguration()
		{
			// Get environment variable for local app data on Windows and home on Mac
			var targetDirectoryEnvVar = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "LocalAppData" : "HOME";
			var targetDirectory = Path.Combine(Environment.GetEnvironmentVariable(targetDirectoryEnvVar), "MORBOOK");
			// It is created every time to bypass MacOS folder hidden attribute problem
			// https://stackoverflow.com/questions/9442167/how-do-i-remove-hidden-attribute-from-a-file-in-mac-os-x
			Directory.CreateDirectory(targetDirectory);
			var pathToCommonDb = Path.Combine(targetDirectory, CommonDbName);
			return GetDatabaseConfiguration(DatabaseContext.Common, DatabaseType.Sqlite, $"Data Source={pathToCommonDb}.db");
		}

		/// <summary>
		/// Get DB configuration for local journal DB.
		/// </summary>
		/// <param name="dbName">Database name.</param>
		/// <param name="templateId">Template unique identifier.</param>
		/// <param name="path">The path where databases stored.</param>
		/// <returns>The database configuration.</returns>
		public static DatabaseConfiguration GetLocalJournalDbConfiguration(string dbName, Guid templateId, string path)
		{
			var fullPath = Path.Combine(path, templateId.ToString());
			Directory.CreateDirectory(fullPath);
			return GetDatabaseConfiguration(DatabaseContext.Journal, DatabaseType.Sqlite, $"Data Source={Path.Combine(fullPath, dbName)}");
		}

		/// <summary>
		/// Get DB configuration for central common DB.
		/// </summary>
		/// <param name="pathToConfigFileOrFolder">The path where connection configuration stored or folder to file if DB SQLite.</param>
		/// <returns>The database configuration.</returns>
		public static DatabaseConfiguration GetCentralCommonDbConfiguration(string pathToConfigFileOrFolder)
		{
			// If the path is a folder then the config file is a SQLite DB, use common DB for SQLite
			if (Directory.Exists(pathToConfigFileOrFolder))
			{
				var connectionString = $"Data Source={Path.Combine(pathToConfigFileOrFolder, CommonDbName)}.db";
				return GetDatabaseConfiguration(DatabaseContext.Common, DatabaseType.Sqlite, connectionString);
			}
			// SQL Server
			var sqlConnectionString = GetConnectionStringFromConfigFile(pathToConfigFileOrFolder);
			return GetDatabaseConfiguration(DatabaseContext.Common, DatabaseType.SqlServer, sqlConnectionString);
		}

		/// <summary>
		/// Get DB configuration for central journal DB.
		/// </summary>
		/// <param name="dbName">Database name.</param>
		/// <param name="templateId">Template unique identifier.</param>
		/// <param name="pathToConfigFileOrFolder">The path where connection configuration stored or folder to file if DB SQLite.</param>
		/// <returns>The database configuration.</returns>
		public static DatabaseConfiguration GetCentralJournalDbConfiguration(string dbName, Guid templateId, string pathToConfigFileOrFolder)
		{
			if (Directory.Exists(pathToConfigFileOrFolder))
			{
				var connectionString = $"Data Source={Path.Combine(pathToConfigFileOrFolder, templateId.ToString(), dbName)}";
				return GetDatabaseConfiguration(DatabaseContext.Journal, DatabaseType.Sqlite, connectionString);
			}
			var sqlConnectionString = GetConnectionStringFromConfigFile(pathToConfigFileOrFolder, dbName);
			return GetDatabaseConfiguration(DatabaseContext.Journal, DatabaseType.SqlServer, sqlConnectionString);
		}

		/// <summary>
		/// Get DB context options.
		/// </summary>
		/// <param name="configuration">The database configuration. </param>
		/// <returns>The database context configuration.</returns>
		public static DbContextOptions GetDbContextOptions(this DatabaseConfiguration configuration)
		{
			var timeout = (int)TimeSpan.FromMinutes(5).TotalSeconds; // 5 minutes
			var builder = new DbContextOptionsBuilder().UseLazyLoadingProxies();
			if (configuration.Type == DatabaseType.SqlServer)
			{
				builder.UseSqlServer(configuration.ConnectionString,
					sqlServerOptions => sqlServerOptions.CommandTimeout(timeout));
			}
			else
			{
				builder.UseSqlite(configuration.ConnectionString,
					sqliteOptions => sqliteOptions.CommandTimeout(timeout));
			}
			return builder.Options;
		}

		/// <summary>
		/// Get DB connection.
		/// </summary>
		/// <param name="centralUncPath">The path where connection configuration stored or folder to file if DB SQLite.</param>
		/// <returns>The database connection.</returns>
		public static DbConnection GetDbConnection(string centralUncPath)
		{
			var configuration = GetCentralCommonDbConfiguration(centralUncPath);
			return GetDbConnectionByConnectionString(configuration.ConnectionString);
		}

		public static DbConnection GetDbConnectionByConnectionString(string connectionString)
		{
			var type = GetTypeByConnectionString(connectionString);
			return type switch
			{
				DatabaseType.Sqlite => new SQLiteConnection(connectionString, true),
				DatabaseType.SqlServer => new Microsoft.Data.SqlClient.SqlConnection(connectionString),
				_ => throw new Exception("Unknown DB provider."),
			};
		}

		/// <summary>
		/// Get DB type by connection string.
		/// </summary>
		/// <param name="connectionString">The connection string.</param>
		/// <returns>The database type.</returns>
		public static DatabaseType GetTypeByConnectionString(string connectionString)
		{
			if (connectionString.Contains("Initial Catalog="))
			{
				return DatabaseType.SqlServer;
			}
			else if (connectionString.StartsWith("Data Source=") && connectionString.EndsWith(".db"))
			{
				return DatabaseType.Sqlite;
			}
			else
			{
				throw new Exception("Unknown DB provider.");
			}
		}

		/// <summary>
		/// Get connection string from connection configuration file.
		/// </summary>
		/// <param name="filePath">The path to configuration connection file.</param>
		/// <param name="database">The database. If not set then the database listed in the configuration file used.</param>
		/// <returns>SQL server connection string.</returns>
		private static string GetConnectionStringFromConfigFile(string filePath, string database = null)
		{
			var dbManager = new ConnectionManager.Managers.DatabaseManager();
			var connectionManager = new ConnectionManager.Managers.ConnectionManager(new ConnectionManager.Managers.EncryptionManager(), dbManager);
			var connectionRecord = connectionManager.LoadConnectionFile(new FileInfo(filePath));
			if (!string.IsNullOrEmpty(database))
			{
				connectionRecord.Database = database;
			}
			var connectionStringBuilder = dbManager.CreateConnectionStringBuilder(connectionRecord);
			connectionStringBuilder.ConnectTimeout = 2;
			return connectionStringBuilder.ConnectionString;
		}

		/// <summary>
		/// Get database configuration.
		/// </summary>
		/// <param name="context">The database context type.</param>
		/// <param name="type">The database type.</param>
		/// <param name="connectionString">The connection string.</param>
		/// <returns>The database configuration.</returns>
		public static DatabaseConfiguration GetDatabaseConfiguration(DatabaseContext context, DatabaseType type, string connectionString)
		{
			return new DatabaseConfiguration
			{
				Context = context,
				Type = type,
				ConnectionString = connectionString
			};
		}
	}
}
