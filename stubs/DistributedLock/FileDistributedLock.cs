// Stand-in for FileDistributedLock of the DistributedLock.FileSystem package (not served here): a lock file in the given folder,
// held open with FileShare.None while the lock is held and deleted on release. Implements the served DistributedLock.Core interfaces.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Medallion.Threading.FileSystem
{
    public sealed class FileDistributedLock : DistributedLockBase
    {
        private readonly string _path;

        public FileDistributedLock(DirectoryInfo lockFileDirectory, string name) : base(name)
        {
            _path = Path.Combine(lockFileDirectory.FullName, name + ".lock");
        }

        public override IDistributedSynchronizationHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    var stream = new FileStream(_path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return new Handle(() =>
                    {
                        try
                        {
                            File.Delete(_path); // where an open file can't be deleted, the lock file stays
                        }
                        catch (IOException)
                        {
                        }
                        finally
                        {
                            stream.Dispose();
                        }
                    });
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

        public override string ToString() => _path;
    }
}
