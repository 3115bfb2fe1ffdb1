/*
 * Uses OdbcData to list tables, columns and data source names and to read ReferenceData. It also
 * checks expressions on their own or against a Reference.
 */
using System.Collections.Generic;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;

namespace Briletec.MorBook.Services.Contracts
{
    public interface IOdbcService
    {
        void CloseConnection(string connectionString);
        IEnumerable<string> GetTables(OdbcData data);
        IEnumerable<string> GetColumns(OdbcData data);
        /// <summary>
        /// Unlike GetTables and GetColumns, returns a concrete List, built for one field reference.
        /// </summary>
        List<ReferenceData> GetData(OdbcData data, FieldReference fieldReference);
        bool CheckExpression(OdbcData data);

        bool CheckOdbcExpression(OdbcData data, Reference reference);

        /// <summary>
        /// Lists data source names as strings, while DSNExists checks a single name.
        /// </summary>
        IEnumerable<string> CurrentUserDsn();

        /// <summary>
        /// Подготавливает выражение для запроса, в зависимости от типа поключения OleDb, Odbc
        /// </summary>
        string GetPreparedColumn(Reference reference, string col, string driver);
        bool DSNExists(string dsnSourceName);
    }
}
