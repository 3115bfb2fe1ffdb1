// Stand-in for FileDistributedLock of the DistributedLock.FileSystem package (not served here): a lock file in the given folder,
// held open with FileShare.None while the lock is held and deleted on release. Implements the served DistributedLock.Core interfaces.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Medallion.Threading.FileSystem
{
    public sealed class FileDistributedLock : IDistributedLock
    {
        private readonly string _path;

        public FileDistributedLock(DirectoryInfo lockFileDirectory, string name)
        {
            Name = name;
            _path = Path.Combine(lockFileDirectory.FullName, name + ".lock");
        }

        public string Name { get; }

        public IDistributedSynchronizationHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    return new Handle(new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), _path);
                }
                catch (IOException) when (timeout == Timeout.InfiniteTimeSpan || stopwatch.Elapsed < timeout)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Thread.Sleep(50);
                }
                catch (IOException)
                {
                    return null;
                }
            }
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

        public override string ToString() => _path;

        private sealed class Handle : IDistributedSynchronizationHandle
        {
            private FileStream _stream;
            private readonly string _path;

            public Handle(FileStream stream, string path)
            {
                _stream = stream;
                _path = path;
            }

            public CancellationToken HandleLostToken => CancellationToken.None;

            public void Dispose()
            {
                var stream = Interlocked.Exchange(ref _stream, null);
                if (stream == null)
                {
                    return;
                }

                try
                {
                    File.Delete(_path);
                }
                catch (IOException)
                {
                }
                finally
                {
                    stream.Dispose();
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
