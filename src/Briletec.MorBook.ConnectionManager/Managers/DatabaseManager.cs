/*
 * Builds SQL Server connection settings from a record and checks what the server holds.
 * CheckConnection connects to master to find the named database in sys.databases; when found,
 * CheckDatabaseIntegrity reconnects to that database, compares its table names with the expected
 * set, and only then counts journals. The returned status thus carries no database, a database
 * without a count, or one with a count.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using Dapper;
using Briletec.MorBook.ConnectionManager.Domain;
using Briletec.MorBook.ConnectionManager.Contracts;

namespace Briletec.MorBook.ConnectionManager.Managers
{
    public class DatabaseManager : IDatabaseManager
    {
        /// <summary>
        /// Table names expected in a complete schema; matching is case-sensitive because the set
        /// uses the default string comparer.
        /// </summary>
        private static HashSet<string> DatabaseTables = new HashSet<string>()
        {
            "ExcelSources", "FieldReference", 
            "Functions", "Journals", 
            "JournalSyncs", "JournalUserSetting", 
            "LastSyncedDateTime", 
            "Licenses", "LicenseTemplate", 
            "References", "RoleFunctions", 
            "Roles", "Settings", 
            "TemplateField", "Templates", 
            "TemplateSection", 
            "UserJournal", "UserRole"
        };

        public SqlConnectionStringBuilder CreateConnectionStringBuilder(ConnectionRecord record)
        {
            var result = new SqlConnectionStringBuilder()
            {
                DataSource = record.Server,
                InitialCatalog = record.Database,
                TrustServerCertificate = true
            };

            // SqlServer uses login and password; the default branch, reached only by values
            // outside the declared members, falls back to integrated security.
            switch (record.AuthType)
            {
                case AuthType.SqlServer:
                    result.Authentication = SqlAuthenticationMethod.SqlPassword;
                    result.UserID = record.Login;
                    result.Password = record.Password;
                    result.PersistSecurityInfo = true;
                    break;
                default:
                    result.IntegratedSecurity = true;
                    result.PersistSecurityInfo = true;
                    break;
            }
            
            return result;
        }

        public Task<ConnectionStatus> CheckConnection(ConnectionRecord record) => Task.Run(async () =>
        {
            var builder = CreateConnectionStringBuilder(record);

            // master is used so the lookup works even when the target database does not exist yet.
            builder.InitialCatalog = "master";

            using (var connection = new SqlConnection(builder.ConnectionString))
            {
                connection.Open();
                
                var query = "\n" +
                @"                SELECT d.database_id AS id, d.name, d.create_date AS CreationDate
                FROM sys.databases d WHERE d.name = @name";
                
                // Dapper maps columns to DatabaseRecord by name, e.g. id to Id; JournalCount stays
                // null here.
                var records = (await connection.QueryAsync<DatabaseRecord>(query, new { name = record.Database })).ToArray();

                // No row means the server is reachable but the database is absent.
                if (records.Length == 0) 
                    return new ConnectionStatus(record) { Database = null };                                    

                return await CheckDatabaseIntegrity(new ConnectionStatus(record) { Database = records[0] });
            }
        });

        private async Task<ConnectionStatus> CheckDatabaseIntegrity(ConnectionStatus status)
        {
            return await Task.Run(async () =>
            {
                // Uses the record's database as initial catalog, so the table list and the count
                // come from that database.
                var builder = CreateConnectionStringBuilder(status.Connection);

                using (var connection = new SqlConnection(builder.ConnectionString))
                {
                    connection.Open();

                    var query = "\n" + 
                        @"                SELECT table_name  
                FROM information_schema.tables";

                    var tables = (await connection.QueryAsync<string>(query)).ToArray();

                    // Proper subset: the database needs every expected table and at least one
                    // more, otherwise the status returns with JournalCount null.
                    if (!DatabaseTables.IsProperSubsetOf(tables)) return status;

                    query = "\n" +
                        @"                SELECT COUNT(Id)
                FROM Journals";

                    status.Database.JournalCount = await connection.QuerySingleAsync<int>(query);

                    return status;
                }
            });
        }
    }
}
