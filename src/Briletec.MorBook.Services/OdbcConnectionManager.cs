using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;

namespace Briletec.MorBook.Services
{
    /// <summary>
    /// Хранит открытые ODBC-соединения по строке подключения
    /// </summary>
    public class OdbcConnectionManager
    {
        private readonly Dictionary<string, OdbcConnection> _connections = new Dictionary<string, OdbcConnection>();

        /// <summary>
        /// Возвращает открытое соединение для строки подключения (открывает при необходимости)
        /// </summary>
        public OdbcConnection GetConnection(string connectionString)
        {
            lock (_connections)
            {
                if (_connections.TryGetValue(connectionString, out var connection) && connection.State == ConnectionState.Open)
                    return connection;

                connection?.Dispose();
                connection = new OdbcConnection(connectionString);
                _connections[connectionString] = connection;
                connection.Open();
                return connection;
            }
        }

        /// <summary>
        /// Закрывает соединение и забывает его
        /// </summary>
        public void CloseConnection(string connectionString)
        {
            lock (_connections)
            {
                if (_connections.Remove(connectionString, out var connection))
                    connection.Dispose();
            }
        }
    }
}
