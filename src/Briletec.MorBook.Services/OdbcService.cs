/*
 * Reads schema and data from ODBC sources and inspects the current user's DSN registrations. Every
 * query goes through DoOdbcQuery, which gets a connection from the connection manager by
 * connection string, runs the supplied delegate and retries on ODBC errors. Reference loading and
 * expression checks first rewrite quoted column names into string-casting expressions through
 * GetPreparedColumn. PrepareSql then builds a SELECT and adapts it to the source by probing which
 * identifier quote and concatenation operator the source accepts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using Briletec.MorBook.Domain.Entities;
using Briletec.MorBook.Domain.Entities.JournalEntities;
using Briletec.MorBook.Domain.Enums;
using Briletec.MorBook.Services.Contracts;
using Microsoft.Win32;
using NLog;

namespace Briletec.MorBook.Services
{
    public class OdbcService : IOdbcService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A DSN whose registered driver value equals this text, ignoring case, is treated as an
        /// Excel source.
        /// </summary>
        private const string MicrosoftExcelDriverName = "Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)";
        private const string OdbcIniKey = @"Software\ODBC\ODBC.INI";
        private const string OdbcRootKey = @"Software\ODBC\ODBC.INI\ODBC Data Sources";
        private const string RegOdbcFilePathPropertyName = "DBQ";

        private readonly OdbcConnectionManager _connectionManager;

        public OdbcService(OdbcConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;
        }

        public void CloseConnection(string connectionString)
        {
            _connectionManager.CloseConnection(connectionString);
        }

        /// <summary>
        /// Выполняет запрос через ODBC-соединение, при ошибке ODBC переподключается и повторяет запрос
        /// </summary>
        public T DoOdbcQuery<T>(Func<OdbcData, OdbcConnection, T> queryFunc, OdbcData data, int retryCount = 0)
        {
            OdbcConnection connection = null;
            try
            {
                connection = _connectionManager.GetConnection(data.ConnectionString);
                return queryFunc(data, connection);
            }
            catch (Exception ex)
            {
                var odbcException = ex as OdbcException ?? ex.InnerException as OdbcException;
                // Retries only ODBC failures, found either directly or one level down as
                // InnerException, which covers the plain Exception that GetColumnsWithConnection
                // wraps around them. retryCount 0 through 4 retry, so the delegate runs at most
                // six times and any side effects repeat on each attempt.
                if (odbcException != null && retryCount < 5)
                {
                    // The failed connection is disposed and dropped from the manager, so the retry
                    // asks GetConnection again instead of reusing it.
                    connection?.Dispose();
                    _connectionManager.CloseConnection(data.ConnectionString);
                    return DoOdbcQuery(queryFunc, data, retryCount + 1);
                }

                throw;
            }
        }

        /// <summary>
        /// Собирает список колонок
        /// </summary>
        public IEnumerable<string> GetColumns(OdbcData data)
        {
            try
            {
                return DoOdbcQuery(GetColumnsWithConnection, data);
            }
            catch (Exception ex)
            {
                throw new Exception("Невозможно загрузить список колонок!", ex);
            }
        }

        public IEnumerable<string> GetColumnsWithConnection(OdbcData data, OdbcConnection connection)
        {
            try
            {
                Logger.Info("Получения списка колонок.");
                var schema = connection.GetSchema("Columns", new[] { null, null, data.TableName }).AsEnumerable();

                return schema.Select(t => t.Field<string>("COLUMN_NAME")).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Невозможно загрузить список колонок!", ex);
            }
        }

        public List<ReferenceData> GetData(OdbcData odbcData, FieldReference fieldReference)
        {
            try
            {
                return DoOdbcQuery(
                        (data, connection) =>
                        {
                            var referenceData = new List<ReferenceData>();

                            Logger.Info("Получение списка колонок справочника.");
                            var columns = GetColumnsWithConnection(data, connection);

                            string keyExpression = fieldReference.Reference.Expression;
                            string valueExpression = fieldReference.Expression;

                            foreach (string column in columns)
                            {
                                // Each schema column is looked for in its quoted form: backticks
                                // when the data source reports ACCESS, square brackets otherwise.
                                // A match is replaced with the casting form from
                                // fieldReference.Reference's table. For example, with a non-Excel
                                // table T, [Name] becomes CAST(T.Name AS CHAR(1000)).
                                string leftQuote = connection.DataSource.ToUpper() == "ACCESS" ? "`" : "[";
                                string rightQuote = connection.DataSource.ToUpper() == "ACCESS" ? "`" : "]";
                                string lookForValue = leftQuote + column + rightQuote;
                                string replaceValue = GetPreparedColumn(fieldReference.Reference, column, connection.Driver);
                                if (keyExpression.Contains(lookForValue))
                                {
                                    keyExpression = keyExpression.Replace(lookForValue, replaceValue);
                                }

                                if (valueExpression.Contains(lookForValue))
                                {
                                    valueExpression = valueExpression.Replace(lookForValue, replaceValue);
                                }
                            }

                            // The rewritten expressions are stored on the passed OdbcData, so the
                            // caller's object keeps them, and PrepareSql reads them from there.
                            data.KeyExpression = keyExpression;

                            data.ValueExpression = valueExpression;

                            Logger.Info("Получение данных для справочника.");
                            using var odbcCommand = new OdbcCommand(PrepareSql(data, connection), connection);

                            using (var dataReader = odbcCommand.ExecuteReader())
                            {
                                var i = 0;
                                // Only the first two result columns are read, as key and value;
                                // NULL becomes an empty string, and Id is the zero-based row
                                // position.
                                while (dataReader.Read())
                                {
                                    string key = dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0);
                                    string value = dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1);
                                    referenceData.Add(new ReferenceData { Id = i, Key = key, Value = value });
                                    i++;
                                }
                                return referenceData;
                            }
                        }, odbcData).ToList();
            }
            catch (Exception ex)
            {
                throw new Exception("Невозможно загрузить список колонок!", ex);
            }
        }

        public IEnumerable<string> GetTables(OdbcData odbcData)
        {
            return DoOdbcQuery((data, connection) =>
            {
                var schema = connection.GetSchema("Tables").AsEnumerable();
                return schema.Select(t => t.Field<string>("TABLE_NAME")).ToList();
            }, odbcData);
        }

        /// <summary>
        /// Проверяет выражение на корректность
        /// </summary>
        public bool CheckExpression(OdbcData odbcData)
        {
            // Any failure, including one left after DoOdbcQuery's retries, is logged and reported
            // as false rather than thrown.
            try
            {
                return DoOdbcQuery((data, connection) => CheckExpression(connection, PrepareSql(data, connection)), odbcData);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка при проверки выражения.");
                return false;
            }
        }

        public bool CheckOdbcExpression(OdbcData odbcData, Reference reference)
        {
            // Errors outside the final test query are not caught here and reach the caller once
            // retries run out.
            return DoOdbcQuery((data, connection) =>
            {
                var columns = GetColumnsWithConnection(new OdbcData { ConnectionString = data.ConnectionString, TableName = data.TableName, KeyExpression = data.KeyExpression }, connection);

                // Only square-bracketed names are matched. The rewritten text is written back into
                // reference.Expression, changing the passed reference, and becomes the key
                // expression of the test query.
                foreach (string column in columns)
                {
                    string lookForValue = "[" + column + "]";
                    if (reference.Expression.Contains(lookForValue))
                    {
                        string replaceValue = GetPreparedColumn(reference, column, connection.Driver);
                        reference.Expression = reference.Expression.Replace(lookForValue, replaceValue);
                    }
                }

                data.KeyExpression = reference.Expression;

                return CheckExpression(connection, PrepareSql(data, connection));
            }, odbcData);
        }

        /// <summary>
        /// Преобразует колонку к нужному типу для экселя
        /// </summary>
        public string GetPreparedColumn(Reference reference, string col, string driver)
        {
            // The Excel form is used when the type is Excel, when the DSN named by SourceId is
            // registered with the Excel driver, or when the driver is ACEODBC.DLL in any case.
            // Table Sheet1 and column A give CStr(IIF([Sheet1].[A] is null, '', [Sheet1].[A]));
            // other sources get CAST(Sheet1.A AS CHAR(1000)).
            return reference.Type == ReferenceType.Excel || IsExcelOdbcConnectionCurrentUser(reference.SourceId) || driver.ToUpper() == "ACEODBC.DLL"
                ? "CStr(IIF([" + reference.TableName + "].[" + col + "] is null, '', [" + reference.TableName + "].[" + col + "]))"
                : "CAST(" + reference.TableName + "." + col + " AS CHAR(1000))";
        }

        private bool CheckExpression(OdbcConnection connection, string sql)
        {
            // Fetches at most one row; any exception becomes false, so these probes never trigger
            // DoOdbcQuery's retry.
            try
            {
                using var odbcCommand = new OdbcCommand(sql, connection);
                using (var dataReader = odbcCommand.ExecuteReader())
                {
                    while (dataReader.Read())
                    {
                        // просто смотрим что запрос отрабатывает
                        break;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Подготавливает запрос
        /// </summary>
        private string PrepareSql(OdbcData data, OdbcConnection connection)
        {
            // Both probes run their own test queries on the connection first, and
            // GetConcatOperator throws when neither operator works.
            string quote = GetQuotes(data, connection);
            string sqlQuery = "SELECT " + data.KeyExpression + " " + (string.IsNullOrEmpty(data.ValueExpression) ? "" : "," + data.ValueExpression) + " FROM [" + data.TableName + "]";

            string concatOperator = GetConcatOperator(connection);

            // Replacements cover the whole statement, literals included. With key A+B, no value,
            // table T, quote ` and operator ||, SELECT A+B  FROM [T] becomes SELECT A||B  FROM
            // `T`. Without a found quote, brackets stay.
            sqlQuery = sqlQuery.Replace("+", concatOperator).Replace("[", quote ?? "[").Replace("]", quote ?? "]");
            return sqlQuery;
        }

        /// <summary>
        /// Возвращает тип конкатенации строк
        /// </summary>
        private string GetConcatOperator(OdbcConnection connection)
        {
            // Tried in this order, so where + works PrepareSql's replacement changes nothing.
            var concatOperators = new[] { "+", "||" };

            foreach (string concatOperator in concatOperators)
            {
                if (CheckExpression(connection, "SELECT 'TEST' " + concatOperator + " 'TEST'"))
                {
                    return concatOperator;
                }
            }

            throw new Exception("Невозможно определить оператор конкатенации!");
        }

        /// <summary>
        /// Вычисляет необходимую кавычку
        /// </summary>
        private string GetQuotes(OdbcData data, OdbcConnection connection)
        {
            // Backtick is tried before double quote; null means neither probe ran.
            string[] quotes = { @"`", "\"" };

            foreach (string quote in quotes)
            {
                if (CheckExpression(connection, @"SELECT 'TEST' FROM " + quote + data.TableName + quote))
                {
                    return quote;
                }
            }

            return null;
        }

        /// <summary>
        /// Получает список источников данных для ODBC-соединения
        /// </summary>
        public IEnumerable<string> CurrentUserDsn()
        {
            return EnumDsn(Registry.CurrentUser).Select(d => d.Name);
        }

        /// <summary>
        /// Получает список источников данных для ODBC-соединения
        /// </summary>
        private IEnumerable<RegistryDsnModel> EnumDsn(RegistryKey rootKey)
        {
            using RegistryKey dsnKey = rootKey.OpenSubKey(OdbcRootKey);
            // As an iterator this runs lazily, keeping the data sources key open until enumeration
            // ends; a missing key yields nothing.
            if (dsnKey != null)
            {
                foreach (string name in dsnKey.GetValueNames())
                {
                    string odbcFilePath = GetOdbcFilePath(rootKey, name, out var odbcKey);
                    using (odbcKey)
                    {
                        // A DSN without a DBQ value gets an empty path, which File.Exists rejects,
                        // so it is logged and skipped like one whose file is gone.
                        if (!File.Exists(odbcFilePath))
                        {
                            Logger.Log(LogLevel.Error, "Для ODBC: " + name + string.Format(" по пути регистра: {0}", odbcKey) + " в свойстве: DBQ отсутствует файл по пути: " + odbcFilePath + " или он отсутствует на диске."); continue;
                        }
                    }
                    yield return new RegistryDsnModel { Name = name, DriverName = dsnKey.GetValue(name, "").ToString() };
                }
            }
        }

        /// <summary>
        /// Получает путь к файлу источника данных из переданного расположения.
        /// </summary>
        private string GetOdbcFilePath(RegistryKey rootKey, string odbcName, out RegistryKey odbc)
        {
            using var odbcRegistryPathKey = rootKey.OpenSubKey(OdbcIniKey);
            // The caller must dispose the DSN subkey handed out through odbc; it is null when a
            // key is missing, and the path is then empty.
            odbc = odbcRegistryPathKey?.OpenSubKey(odbcName);
            return (string)odbc?.GetValue(RegOdbcFilePathPropertyName) ?? "";
        }

        /// <summary>
        /// Является ли переданный источник данных экселевским из ODBC.
        /// </summary>
        private bool IsExcelOdbcConnectionCurrentUser(string name)
        {
            return IsExcelOdbcConnection(Registry.CurrentUser, name);
        }

        /// <summary>
        /// Является ли переданный источник данных экселевским из ODBC.
        /// </summary>
        private bool IsExcelOdbcConnection(RegistryKey rootKey, string name)
        {
            using var dsnKey = rootKey.OpenSubKey(OdbcRootKey);
            // False when the data sources key is missing; a DSN with no value compares as an empty
            // string and so is not Excel.
            return dsnKey?.GetValue(name, "").ToString().Equals(MicrosoftExcelDriverName, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        public bool DSNExists(string dsnName)
        {
            try
            {
                using RegistryKey dataSources = Registry.CurrentUser.OpenSubKey(OdbcRootKey);

                if (dataSources == null)
                {
                    throw new Exception("ODBC Registry key for sources does not exist");
                }

                // True only when the DSN is registered and its DBQ file exists; any error reaches
                // the caller as a plain Exception with only the original message.
                bool result = dataSources.GetValue(dsnName) != null;

                string odbcFilePath = GetOdbcFilePath(Registry.CurrentUser, dsnName, out var odbcKey);
                odbcKey?.Dispose();

                return result && File.Exists(odbcFilePath);
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
    }
}
