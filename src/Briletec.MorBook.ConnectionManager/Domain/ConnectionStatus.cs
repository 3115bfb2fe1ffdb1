/*
 * Result of a connection check: the record tested, plus the found database, which stays null when
 * no database of that name exists.
 */
using System;
namespace Briletec.MorBook.ConnectionManager.Domain
{
    public class ConnectionStatus
    {
        public ConnectionStatus(ConnectionRecord connection)
        {
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        public ConnectionRecord Connection { get; }

        public DatabaseRecord Database { get; set; }
    }
}
