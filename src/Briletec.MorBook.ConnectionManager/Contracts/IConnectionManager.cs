/*
 * Contract for testing a stored connection, reading and writing it as a file, and running the
 * database setup it describes.
 */
using System.IO;
using System.Threading.Tasks;
using Briletec.MorBook.ConnectionManager.Domain;

namespace Briletec.MorBook.ConnectionManager.Contracts
{
    public interface IConnectionManager
    {
        Task<ConnectionStatus> TestConnection(ConnectionRecord record);

        ConnectionRecord LoadConnectionFile(FileInfo file);

        Task SaveConnectionFile(ConnectionRecord record, FileInfo file);

        Task CreateDatabase(ConnectionRecord record);
    }
}
