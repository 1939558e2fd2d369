/*
 * Shared fixtures for the tests. TestDb builds the PostgreSQL connection string, deletes and
 * recreates the database once, builds service providers, finds or adds status rows, and polls
 * conditions. The job classes record their runs, throw, or wait for cancellation. Parallel tests
 * are disabled because all tests share one database and static state, such as RecordingJob.Runs,
 * JobManager.LockType and Quartz's log provider.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Talrenia.Common.Models;
using Talrenia.WebJobs.Data;
using Talrenia.WebJobs.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrenia.WebJobs.Tests;

/// <summary>
/// The test database: the example's connection string (ConnectionStrings__WebJobs overrides it)
/// with the database talrenia_webjobs_tests, created afresh once per run.
/// </summary>
public static class TestDb
{
    /// <summary>
    /// The Database property is set after parsing, so it replaces any database named in the
    /// environment variable.
    /// </summary>
    public static readonly string ConnectionString = new NpgsqlConnectionStringBuilder(
        Environment.GetEnvironmentVariable("ConnectionStrings__WebJobs")
        ?? "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres") { Database = "talrenia_webjobs_tests" }.ToString();

    /// <summary>
    /// Runs only on the first access to Value: it drops the database and creates it from the model.
    /// The returned flag is stored but not read.
    /// </summary>
    private static readonly Lazy<bool> created = new(() =>
    {
        using var provider = Services(new ServiceCollection());
        using var scope = provider.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<WebJobDbContext<int>>();
        db.Database.EnsureDeleted();
        return db.Database.EnsureCreated();
    });

    /// <summary>
    /// This overload does not create the database. The interface registration resolves to the same
    /// scoped context instance as the concrete type.
    /// </summary>
    public static ServiceProvider Services(IServiceCollection services)
    {
        services.AddLogging();
        services.AddDbContext<WebJobDbContext<int>>(o => o.UseNpgsql(ConnectionString));
        services.AddScoped<IWebJobDbContext<int>>(sp => sp.GetRequiredService<WebJobDbContext<int>>());
        return services.BuildServiceProvider();
    }

    public static ServiceProvider Services()
    {
        _ = created.Value;
        return Services(new ServiceCollection());
    }

    /// <summary>The status row of a job, added when it is missing.</summary>
    public static async Task<IJobStatus<int>> Row(IWebJobDbContext<int> db, string jobName)
    {
        // A missing row is only added to the context. The caller must save before IDJobStatus is
        // assigned.
        var row = await db.JobStatus.FirstOrDefaultAsync(x => x.JobName == jobName);
        if (row == null)
        {
            row = db.JobStatus.New();
            row.JobName = jobName;
            db.JobStatus.Add(row);
        }
        return row;
    }

    /// <summary>
    /// Polls up to 100 times with 100 ms pauses. That gives about 10 seconds plus the time the
    /// condition itself takes, and then the test fails.
    /// </summary>
    public static async Task Until(Func<Task<bool>> condition)
    {
        for (int i = 0; i < 100; i++)
        {
            if (await condition())
            {
                return;
            }
            await Task.Delay(100);
        }
        Assert.Fail("The condition did not come true within 10 seconds");
    }
}

/// <summary>Counts its runs by class name; each subclass is a job of its own.</summary>
public class RecordingJob : IScheduledJob
{
    /// <summary>
    /// Keyed by the runtime type name, so each subclass such as DueJob counts under its own name.
    /// </summary>
    public static readonly ConcurrentDictionary<string, int> Runs = new();

    public Task<JobResult> RunAsync(CancellationToken cancellationToken)
    {
        // The first run stores 1, and each later run adds 1 to the stored count.
        Runs.AddOrUpdate(GetType().Name, 1, (_, n) => n + 1);
        return Task.FromResult(new JobResult { Success = true, Message = GetType().Name + " ran" });
    }
}

public class DueJob : RecordingJob { }
public class InactiveJob : RecordingJob { }
public class NotDueJob : RecordingJob { }
[JobSettings(ManualRunOnly = true)]
public class ManualJob : RecordingJob { }
public class OtherEnvironmentJob : RecordingJob { }
public class QuartzDueJob : RecordingJob { }

public class ThrowingTestJob : IScheduledJob
{
    /// <summary>
    /// Throws directly rather than returning a faulted task.
    /// </summary>
    public Task<JobResult> RunAsync(CancellationToken cancellationToken) => throw new InvalidOperationException("boom");
}

public class SlowTestJob : IScheduledJob
{
    public async Task<JobResult> RunAsync(CancellationToken cancellationToken)
    {
        // Honours the cancellation token, so a stop ends the delay with a cancellation exception
        // instead of waiting out the 30 seconds.
        await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
        return new JobResult { Success = true, Message = "slow done" };
    }
}
