/*
 * Guards a named job with one of two locks chosen at construction. The first is an in-process
 * SemaphoreSlim of count one, shared by every wrapper in the process that uses the same name. The
 * second is a SQL Server lock from Medallion.Threading keyed by that name. Each acquire method
 * waits on the chosen lock and, on success, returns a JobLockWrapperHandle pointing back to the
 * wrapper. Disposing that handle calls the wrapper's Dispose or DisposeAsync, which releases the
 * semaphore or the stored SQL handle, so releasing always goes through the wrapper.
 */
using Medallion.Threading;
using Medallion.Threading.SqlServer;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Talrenia.WebJobs;
public class JobLockWrapper : IDistributedSemaphore
{
    /// <summary>
    /// Set only for the SemaphoreSlim type and taken from the static locks table, so wrappers
    /// sharing a name share this instance.
    /// </summary>
    private SemaphoreSlim semaphoreSlim;
    /// <summary>
    /// Set only for the SqlDistributedLock type.
    /// </summary>
    private SqlDistributedLock sqlDistributedLock;
    /// <summary>
    /// Holds the handle from the latest successful SQL acquire; Dispose and DisposeAsync release
    /// through it.
    /// </summary>
    private SqlDistributedLockHandle sqlDistributedLockHandle;
    public LockTypes LockType { get; private set; }
    public string Name { get; private set; }
    /// <summary>
    /// The semaphore is created with this as its initial count, so one caller per name gets in
    /// until a release.
    /// </summary>
    public int MaxCount => 1;

    public JobLockWrapper(string LockName, LockTypes LockType, string ConnectionString)
    {
        this.LockType = LockType;
        this.Name = LockName;
        // Any other LockType leaves both backends unset; every acquire method then throws
        // NotImplementedException and Dispose releases nothing.
        if (LockType == LockTypes.SemaphoreSlim)
        {
            // GetOrAdd keeps the first semaphore stored for a name, so a second wrapper named,
            // say, "Nightly" gets the same instance as the first and waits on it.
            semaphoreSlim = locks.GetOrAdd(LockName, new SemaphoreSlim(MaxCount));
        }
        else if (LockType == LockTypes.SqlDistributedLock)
        {
            // The connection string is required only by the SQL backend; the semaphore backend
            // ignores it.
            ArgumentNullException.ThrowIfNull(ConnectionString, nameof(ConnectionString));
            sqlDistributedLock = new SqlDistributedLock(LockName, ConnectionString);
        }
    }

    /// <summary>
    /// Static, so the name-to-semaphore table lasts for the process and is shared by all wrappers;
    /// no code here removes entries.
    /// </summary>
    private static ConcurrentDictionary<string, SemaphoreSlim> locks = new ConcurrentDictionary<string, SemaphoreSlim>();
    /// <summary>
    /// The default timeout is TimeSpan.Zero, so a plain call tries once without waiting and returns
    /// null if the lock is held.
    /// </summary>
    public IDistributedSynchronizationHandle? TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
    {
        if (LockType == LockTypes.SemaphoreSlim)
        {
            if (semaphoreSlim.Wait(timeout, cancellationToken))
            {
                return new JobLockWrapperHandle(this);
            }
            return null;
        }
        else if (LockType == LockTypes.SqlDistributedLock)
        {
            // The handle is stored on the wrapper because disposing the returned handle releases
            // through the wrapper, not through itself. A failed try keeps the handle already held.
            var handle = sqlDistributedLock.TryAcquire(timeout, cancellationToken);
            if (handle == null)
                return null;
            this.sqlDistributedLockHandle = handle;
            return new JobLockWrapperHandle(this);

        }
        else throw new NotImplementedException();


    }

    /// <summary>
    /// Unlike the Try methods, not getting the lock in time ends in TimeoutException rather than
    /// null.
    /// </summary>
    public IDistributedSynchronizationHandle Acquire(TimeSpan? timeout = default, CancellationToken cancellationToken = default)
    {
        if (LockType == LockTypes.SemaphoreSlim)
        {
            // A null timeout waits indefinitely.
            if(semaphoreSlim.Wait(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken))
                return new JobLockWrapperHandle(this);
            
            // A cancelled token makes Wait throw OperationCanceledException instead, so this line
            // runs only when a finite timeout elapses.
            throw new TimeoutException();
        }
        else if (LockType == LockTypes.SqlDistributedLock)
        {
            // A null timeout is passed to the SQL lock unchanged, leaving its meaning to
            // Medallion; the new handle replaces any stored earlier.
            this.sqlDistributedLockHandle = sqlDistributedLock.Acquire(timeout, cancellationToken);
            if (sqlDistributedLockHandle != null)
                return new JobLockWrapperHandle(this);
            throw new TimeoutException();

        }
        else throw new NotImplementedException();
    }


    /// <summary>
    /// Has the same outcomes as TryAcquire but waits asynchronously instead of blocking the calling
    /// thread.
    /// </summary>
    public virtual async ValueTask<IDistributedSynchronizationHandle?> TryAcquireAsync(TimeSpan timeout = default, CancellationToken cancellationToken = default)
    {
        if (LockType == LockTypes.SemaphoreSlim)
        {
            bool acquiredLock = await semaphoreSlim.WaitAsync(timeout, cancellationToken);
            if (acquiredLock)
            {
                return new JobLockWrapperHandle(this);
            }
            return null;
        }
        else if (LockType == LockTypes.SqlDistributedLock)
        {
            var handle = await sqlDistributedLock.TryAcquireAsync(timeout, cancellationToken);
            if (handle == null)
                return null;
            this.sqlDistributedLockHandle = handle;
            return new JobLockWrapperHandle(this);

        }
        else throw new NotImplementedException();
    }

    /// <summary>
    /// Has the same outcomes as Acquire but waits asynchronously.
    /// </summary>
    public virtual async ValueTask<IDistributedSynchronizationHandle> AcquireAsync(TimeSpan? timeout = default, CancellationToken cancellationToken = default)
    {
        if (LockType == LockTypes.SemaphoreSlim)
        {
            bool acquiredLock = await semaphoreSlim.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan, cancellationToken);
            if (acquiredLock)
            {
                return new JobLockWrapperHandle(this);
            }
            throw new TimeoutException();
        }
        else if (LockType == LockTypes.SqlDistributedLock)
        {
            this.sqlDistributedLockHandle = await sqlDistributedLock.AcquireAsync(timeout, cancellationToken);
            if (sqlDistributedLockHandle != null)
                return new JobLockWrapperHandle(this);
            throw new TimeoutException();

        }
        else throw new NotImplementedException();
    }

    /// <summary>
    /// Set after a synchronous release and cleared on each acquire, so Dispose releases once per
    /// acquire.
    /// </summary>
    private bool disposedValue;
    /// <summary>
    /// Returned by each successful acquire; it keeps no lock state of its own and forwards disposal
    /// to the wrapper that created it.
    /// </summary>
    public class JobLockWrapperHandle : IDistributedSynchronizationHandle
    {
        public JobLockWrapperHandle(JobLockWrapper lockWrapper)
        {
            this.lockWrapper = lockWrapper;
            // Re-arms the wrapper's release guard so the next synchronous Dispose releases this
            // acquire; the guard is per wrapper, so two live handles from one wrapper share it.
            lockWrapper.disposedValue = false;
        }

        public CancellationToken HandleLostToken => throw new NotImplementedException();

        private JobLockWrapper lockWrapper;
        public void Dispose()
        {
            lockWrapper.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            return lockWrapper.DisposeAsync();
        }
    }
    /// <summary>
    /// Releases the backend at most once between acquires: the first call after an acquire releases
    /// and sets disposedValue, and later calls do nothing until a new handle clears it. With
    /// disposing false nothing is released, but the flag is still set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                if (LockType == LockTypes.SemaphoreSlim)
                {
                    semaphoreSlim.Release();
                }
                else if (LockType == LockTypes.SqlDistributedLock)
                {
                    this.sqlDistributedLockHandle.Dispose();
                }
            }
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases the same backend as the synchronous path but neither reads nor sets disposedValue.
    /// </summary>
    public virtual async ValueTask DisposeAsync()
    {
        if (LockType == LockTypes.SemaphoreSlim)
        {
            semaphoreSlim.Release();
        }
        else if (LockType == LockTypes.SqlDistributedLock)
        {
            await sqlDistributedLockHandle.DisposeAsync();
        }

    }

}
