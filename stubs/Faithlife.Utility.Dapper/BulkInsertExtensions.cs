// Stand-in for the NuGet package Faithlife.Utility.Dapper (not served here): only BulkInsert as SynchronizationDapperRepository calls it.
using Dapper;
using System.Collections.Generic;
using System.Data;

namespace Faithlife.Utility.Dapper
{
    public static class BulkInsertExtensions
    {
        /// <summary>
        /// Вставить строки: sql вида "INSERT ... VALUES (@A, @B) ...", где "..." - повтор VALUES для каждой строки.
        /// </summary>
        public static int BulkInsert(this IDbConnection connection, string sql, IEnumerable<object> insertParams, IDbTransaction transaction = null, int? batchSize = null)
        {
            sql = sql.TrimEnd();
            if (sql.EndsWith("..."))
                sql = sql.Substring(0, sql.Length - 3);
            return connection.Execute(sql, insertParams, transaction);
        }
    }
}
