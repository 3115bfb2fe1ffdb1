// Stand-in for SqlDistributedLock of the DistributedLock.SqlServer package (not served here): a session application lock
// taken with sp_getapplock on its own SqlConnection and released with sp_releaseapplock. Implements the served DistributedLock.Core interfaces.
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Medallion.Threading.SqlServer
{
    public sealed class SqlDistributedLock : IDistributedLock
    {
        private readonly string _connectionString;

        public SqlDistributedLock(string name, string connectionString)
        {
            Name = name;
            _connectionString = connectionString;
        }

        public string Name { get; }

        public IDistributedSynchronizationHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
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
                    return new Handle(this, connection);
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

        public IDistributedSynchronizationHandle Acquire(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            return TryAcquire(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken)
                   ?? throw new TimeoutException($"Не удалось получить блокировку '{Name}'.");
        }

        public ValueTask<IDistributedSynchronizationHandle> TryAcquireAsync(TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            return new ValueTask<IDistributedSynchronizationHandle>(Task.Run(() => TryAcquire(timeout, cancellationToken), cancellationToken));
        }

        public ValueTask<IDistributedSynchronizationHandle> AcquireAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            return new ValueTask<IDistributedSynchronizationHandle>(Task.Run(() => Acquire(timeout, cancellationToken), cancellationToken));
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

        private sealed class Handle : IDistributedSynchronizationHandle
        {
            private readonly SqlDistributedLock _lock;
            private SqlConnection _connection;

            public Handle(SqlDistributedLock @lock, SqlConnection connection)
            {
                _lock = @lock;
                _connection = connection;
            }

            public CancellationToken HandleLostToken => CancellationToken.None;

            public void Dispose()
            {
                var connection = Interlocked.Exchange(ref _connection, null);
                if (connection == null)
                {
                    return;
                }

                try
                {
                    using var command = _lock.CreateCommand(connection, "sp_releaseapplock");
                    command.ExecuteNonQuery();
                }
                finally
                {
                    connection.Dispose();
                }
            }

            public ValueTask DisposeAsync()
            {
                Dispose();
                return default;
            }
        }
    }
}
