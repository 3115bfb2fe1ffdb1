// Stand-in for SqlDistributedLock of the DistributedLock.SqlServer package (not served here): a session application lock
// taken with sp_getapplock on its own SqlConnection and released with sp_releaseapplock. Implements the served DistributedLock.Core interfaces.
using System;
using System.Data;
using System.Threading;
using Microsoft.Data.SqlClient;

namespace Medallion.Threading.SqlServer
{
    public sealed class SqlDistributedLock : DistributedLockBase
    {
        private readonly string _connectionString;

        public SqlDistributedLock(string name, string connectionString) : base(name)
        {
            _connectionString = connectionString;
        }

        public override IDistributedSynchronizationHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var connection = new SqlConnection(_connectionString);
            try
            {
                connection.Open();
                using var command = CreateCommand(connection, "sp_getapplock");
                command.Parameters.AddWithValue("@LockMode", "Exclusive");
                command.Parameters.AddWithValue("@LockTimeout", timeout == Timeout.InfiniteTimeSpan ? -1 : (int)timeout.TotalMilliseconds);
                command.CommandTimeout = 0;
                using (cancellationToken.Register(command.Cancel))
                {
                    command.ExecuteNonQuery();
                }

                var result = (int)command.Parameters["@Result"].Value;
                if (result >= 0)
                {
                    return new Handle(() =>
                    {
                        using (connection)
                        using (var release = CreateCommand(connection, "sp_releaseapplock"))
                            release.ExecuteNonQuery();
                    });
                }

                if (result != -1)
                {
                    throw new InvalidOperationException($"sp_getapplock вернула код {result} для блокировки '{Name}'.");
                }
            }
            catch
            {
                connection.Dispose();
                throw;
            }

            connection.Dispose();
            return null;
        }

        public override string ToString() => Name;

        private SqlCommand CreateCommand(SqlConnection connection, string procedure)
        {
            var command = new SqlCommand(procedure, connection) { CommandType = CommandType.StoredProcedure };
            command.Parameters.AddWithValue("@Resource", Name);
            command.Parameters.AddWithValue("@LockOwner", "Session");
            command.Parameters.Add(new SqlParameter("@Result", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
            return command;
        }
    }
}
