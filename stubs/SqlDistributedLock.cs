// Stand-in for DistributedLock.SqlServer's SqlDistributedLock and SqlDistributedLockHandle (no
// SQL Server runs here): the same calls, handed on to DistributedLock.Postgres, so the lock holds
// across processes on the PostgreSQL database that the connection string names.
using Medallion.Threading.Postgres;

namespace Medallion.Threading.SqlServer;

public sealed class SqlDistributedLock
{
    private readonly PostgresDistributedLock postgresLock;

    public SqlDistributedLock(string name, string connectionString)
    {
        postgresLock = new PostgresDistributedLock(new PostgresAdvisoryLockKey(name, allowHashing: true), connectionString);
    }

    public SqlDistributedLockHandle? TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default) =>
        Wrap(postgresLock.TryAcquire(timeout, cancellationToken));

    public SqlDistributedLockHandle Acquire(TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        new(postgresLock.Acquire(timeout, cancellationToken));

    public async ValueTask<SqlDistributedLockHandle?> TryAcquireAsync(TimeSpan timeout = default, CancellationToken cancellationToken = default) =>
        Wrap(await postgresLock.TryAcquireAsync(timeout, cancellationToken));

    public async ValueTask<SqlDistributedLockHandle> AcquireAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default) =>
        new(await postgresLock.AcquireAsync(timeout, cancellationToken));

    private static SqlDistributedLockHandle? Wrap(PostgresDistributedLockHandle? handle) =>
        handle == null ? null : new SqlDistributedLockHandle(handle);
}

/// <summary>
/// The library's handle also exposes HandleLostToken. This one does not, so a lost database
/// connection cannot be observed through it.
/// </summary>
public sealed class SqlDistributedLockHandle : IDisposable, IAsyncDisposable
{
    private readonly PostgresDistributedLockHandle handle;

    internal SqlDistributedLockHandle(PostgresDistributedLockHandle handle)
    {
        this.handle = handle;
    }

    public void Dispose() => handle.Dispose();

    public ValueTask DisposeAsync() => handle.DisposeAsync();
}
