/*
 * Turns journal field values, stored one per row and field pair, into one row per record by
 * joining one subquery per field on Row. GetData evaluates caller-supplied key and value
 * expressions over that combined row set and returns id, key and value triples. CheckExpression
 * builds the same join and reports only whether an expression runs. Both open their own SQLite
 * connection from the unit of work's connection string instead of going through the repositories.
 */
using Briletec.MorBook.Core.UnitOfWorks;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Services.Contracts.Journal;
using System;
using System.Collections.Generic;

namespace Briletec.MorBook.Services.Journal
{
    public class FieldValueService : BaseService<FieldValue>, IFieldValueService
    {
        private readonly JournalUnitOfWork _unitOfWork;

        public FieldValueService(JournalUnitOfWork unitOfWork) : base(unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Fields must be non-empty, since the FROM clause is made only of their subqueries. Each
        /// field's values appear under a column named after the field, so expressions can refer to
        /// fields by name. Example for fields A and B: FROM (...) AS table_0 JOIN (...) AS table_1
        /// ON table_0.Row = table_1.Row. The inner joins drop any row that lacks a value for one of
        /// the fields, and values marked as errors are left out.
        /// </summary>
        public List<ReferenceData> GetData(List<Field> fields, string keyExpression, string valueExpression)
        {
            var data = new List<ReferenceData>();

            var query = "SELECT table_0.Row AS Id, " + keyExpression + " AS Key, " + valueExpression + " AS Value FROM ";
            
            for (int i = 0; i < fields.Count; i++)
            {
                var field = fields[i];
                // Quotes in the field name are doubled so the alias stays a valid string literal;
                // the field id is compared as uppercase text.
                var sqlPart = @"SELECT Row, fv.Value AS '" + field.Name?.Replace("'", "''") + @"'
                              FROM FieldValues fv 
                              JOIN Fields f ON fv.FieldId = f.Id
                              WHERE f.Id = '" + field.Id.ToString().ToUpper() + @"' AND fv.IsMarkAsError = 0";

                sqlPart = i == 0 
                    ? $"({sqlPart}) AS table_{i}" 
                    : $@" JOIN ({sqlPart}) AS table_{i} 
                                              ON table_0.Row = table_{i}.Row";

                query += sqlPart;
            }

            using var connection = new System.Data.SQLite.SQLiteConnection(_unitOfWork.ConnectionString + ";Read Only=True"); // выражения пользователя: только чтение

            using var cmd = new System.Data.SQLite.SQLiteCommand(query, connection);
            connection.Open();

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // SQLite returns row ids as 64-bit integers; null key or value cells become empty
                // strings through DBNull.ToString.
                data.Add(new ReferenceData
                {
                    Id = (long)reader[0],
                    Key = reader[1].ToString(),
                    Value = reader[2].ToString(),
                });
            }
            
            return data;
        }

        /// <summary>
        /// Returns false on any exception, such as an unknown column or bad syntax, and true
        /// otherwise; at most one row is read. Unlike GetData, error-marked values are not filtered
        /// out.
        /// </summary>
        public bool CheckExpression(List<Field> fields, string expression)
        {
            try
            {
                var query = "SELECT " + expression + " AS Key FROM ";
                for (int i = 0; i < fields.Count; i++)
                {
                    var field = fields[i];
                    var sqlPart = @"SELECT Row, fv.Value AS '" + field.Name?.Replace("'", "''") + @"'
                              FROM FieldValues fv 
                              JOIN Fields f ON fv.FieldId = f.Id
                              WHERE f.Id = '" + field.Id.ToString().ToUpper() + @"'";

                    sqlPart = i == 0 
                        ? $"({sqlPart}) AS table_{i}" 
                        : $@" JOIN ({sqlPart}) AS table_{i} 
                                                 ON table_0.Row = table_{i}.Row";

                    query += sqlPart;
                }

                using var connection = new System.Data.SQLite.SQLiteConnection(_unitOfWork.ConnectionString + ";Read Only=True"); // выражения пользователя: только чтение

                using var cmd = new System.Data.SQLite.SQLiteCommand(query, connection);
                connection.Open();

                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    break;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
