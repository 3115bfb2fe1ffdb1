/*
 * Contract that turns a connection record into SQL Server connection settings and reports whether
 * the named database exists and what it holds.
 */
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Briletec.MorBook.ConnectionManager.Domain;

namespace Briletec.MorBook.ConnectionManager.Contracts
{
    public interface IDatabaseManager
    {
        SqlConnectionStringBuilder CreateConnectionStringBuilder(ConnectionRecord record);

        Task<ConnectionStatus> CheckConnection(ConnectionRecord record);
    }
}
