// Part of the DistributedLock.FileSystem / DistributedLock.SqlServer stand-ins (not served here): what both locks share —
// the Acquire and async forms of IDistributedLock over TryAcquire, and a handle that releases the lock once.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Medallion.Threading
{
    public abstract class DistributedLockBase : IDistributedLock
    {
        protected DistributedLockBase(string name) => Name = name;

        public string Name { get; }

        public abstract IDistributedSynchronizationHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default);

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

        protected sealed class Handle : IDistributedSynchronizationHandle
        {
            private Action _release;

            public Handle(Action release) => _release = release;

            public CancellationToken HandleLostToken => CancellationToken.None;

            public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();

            public ValueTask DisposeAsync()
            {
                Dispose();
                return default;
            }
        }
    }
}
