/*
 * Integration tests that drive BaseJobStatusLogic, JobManager, JobHelper and JobLockWrapper
 * against a PostgreSQL-backed WebJobDbContext built by TestDb. Each test instance gets its own
 * service provider and one scope. The scope's context is shared by the test and the logic under
 * test, and the logic also gets the scope factory. Tests that start a run poll through
 * TestDb.Until until the tracking id reports NOTFOUND, then clear the change tracker so later
 * reads load rows from the database. The database is created only once per test run, so rows are
 * looked up or added by job name rather than assumed to be new.
 */
using Kendo.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Talrenia.AspNetCore.Mvc;
using Talrenia.WebJobs.API;
using Talrenia.WebJobs.Data;
using Talrenia.WebJobs.Entities;
using Talrenia.WebJobs.Helpers;
using Talrenia.WebJobs.ViewModels;
using Xunit;

namespace Talrenia.WebJobs.Tests;

/// <summary>BaseJobStatusLogic, JobManager and JobHelper on the real context on PostgreSQL.</summary>
public sealed class JobStatusLogicTests : IDisposable
{
    /// <summary>
    /// TestDb.Services() makes sure the test database exists before this provider is built.
    /// </summary>
    private readonly ServiceProvider provider = TestDb.Services();
    private readonly IServiceScope scope;
    private readonly WebJobDbContext<int> db;
    private readonly BaseJobStatusLogic<int> logic;

    public JobStatusLogicTests()
    {
        scope = provider.CreateScope();
        db = scope.ServiceProvider.GetRequiredService<WebJobDbContext<int>>();
        // The logic gets the scoped context for its own queries and the root provider's scope
        // factory.
        logic = new BaseJobStatusLogic<int>(db, provider.GetRequiredService<IServiceScopeFactory>(), NullLogger<BaseJobStatusLogic<int>>.Instance);
    }

    /// <summary>
    /// The scope is disposed before the provider that created it.
    /// </summary>
    public void Dispose()
    {
        scope.Dispose();
        provider.Dispose();
    }

    /// <summary>
    /// Saving before RunJobAsync is required because TestDb.Row only adds the row, and IDJobStatus
    /// is assigned on save. The wait ends when the tracking id is reported as NOTFOUND, which these
    /// tests treat as the run having finished. The tracker is then cleared so later queries return
    /// fresh rows instead of tracked copies from before the run.
    /// </summary>
    private async Task<int> RunAndWait(string jobName)
    {
        var row = await TestDb.Row(db, jobName);
        await db.SaveChangesAsync();
        var started = await logic.RunJobAsync(row.IDJobStatus, "tester");
        Assert.True(started.Success, started.Message);
        await TestDb.Until(() => Task.FromResult(logic.GetRunJobStatus(Guid.Parse(started.TrackingId!)).Status == "NOTFOUND"));
        db.ChangeTracker.Clear();
        return row.IDJobStatus;
    }

    /// <summary>
    /// AsNoTracking with Include loads LastJobRun from the database, not from whatever the shared
    /// context still tracks.
    /// </summary>
    private async Task<JobRun<int>> LastRun(int id)
    {
        var row = await db.Set<JobStatus<int>>().AsNoTracking().Include(x => x.LastJobRun).SingleAsync(x => x.IDJobStatus == id);
        return row.LastJobRun!;
    }

    /// <summary>
    /// Seeds a run left in "Running" and makes it the row's LastJobRun. The grid is expected to
    /// report it as Error with the system-stopped message. The lowercase "contains inactive" filter
    /// still matches InactiveJob. The last assertion expects a SlowTestJob row to exist after the
    /// call, although this test never adds one.
    /// </summary>
    [Fact]
    public async Task StatusGridAddsDiscoveredJobsAndReportsStaleRunningAsError()
    {
        var row = await TestDb.Row(db, nameof(InactiveJob));
        await db.SaveChangesAsync();
        var run = db.JobRun.New();
        run.JobStatusID = row.IDJobStatus;
        run.JobStatusSys = "Running";
        run.StartDateTime = DateTime.Now;
        db.JobRun.Add(run);
        // The run is linked as LastJobRun before the second save, so both are written together.
        row.LastJobRun = run;
        await db.SaveChangesAsync();

        var result = await logic.GetJobStatusGridDataAsync(new WebApiDataSourceRequest
        {
            Filters = [new FilterDescriptor { Member = "JobName", Operator = "contains", Value = "inactive" }]
        }, "tester");

        var grid = Assert.Single(result.Data!.Cast<JobStatusGridViewModel<int>>());
        Assert.Equal("Error", grid.LastStatus);
        Assert.Equal("Web application stopped by system", grid.StatusMessage);
        Assert.True(await db.JobStatus.AnyAsync(x => x.JobName == nameof(SlowTestJob)));
    }

    [Fact]
    public async Task UpdateJobStatusInsertsRejectsUnknownIdsAndSchedulesOnlyWithAFullSchedule()
    {
        // Worked example: the start is 90 minutes ago with an hourly interval. The next slot after
        // now is start + 2h, which is 30 minutes from now, inside the asserted range (now, now +
        // 1h].
        var added = await logic.UpdateJobStatusAsync(new JobStatusUpdateRequest<int>
        {
            JobName = "AddedJob", Interval = "Hour", Frequency = 1, StartDateTime = DateTime.Now.AddMinutes(-90)
        }, "tester");
        Assert.True(added.Success);
        Assert.NotEqual(0, added.JobStatus!.IDJobStatus);
        Assert.True(added.JobStatus.NextScheduledRun > DateTime.Now);
        Assert.True(added.JobStatus.NextScheduledRun <= DateTime.Now.AddHours(1));

        // A zero frequency still saves successfully, but leaves no next scheduled run.
        var noFrequency = await logic.UpdateJobStatusAsync(new JobStatusUpdateRequest<int>
        {
            IDJobStatus = added.JobStatus.IDJobStatus, JobName = "AddedJob", Interval = "Hour", Frequency = 0, StartDateTime = DateTime.Now
        }, "tester");
        Assert.True(noFrequency.Success);
        Assert.Null(noFrequency.JobStatus!.NextScheduledRun);

        // An unrecognised interval name fails the update, and the error message quotes the
        // rejected value.
        var badInterval = await logic.UpdateJobStatusAsync(new JobStatusUpdateRequest<int>
        {
            IDJobStatus = added.JobStatus.IDJobStatus, JobName = "AddedJob", Interval = "Fortnight", Frequency = 1, StartDateTime = DateTime.Now
        }, "tester");
        Assert.False(badInterval.Success);
        Assert.Contains("Fortnight", badInterval.ErrorMessage);

        // A non-zero id with no matching row is rejected rather than inserted.
        var unknown = await logic.UpdateJobStatusAsync(new JobStatusUpdateRequest<int> { IDJobStatus = 999999, JobName = "AddedJob" }, "tester");
        Assert.Equal("Job status not found", unknown.ErrorMessage);
    }

    /// <summary>
    /// Two runs are seeded: a Success two hours ago and an Error dated tomorrow. With no sort,
    /// history comes back newest StartDateTime first, so the order is Error then Success. Because
    /// the Error run is dated in the future, it is also the newest run across all jobs in the
    /// shared database. That is why the unfiltered first page of size one is this job's Error run.
    /// Sorting by StartDateTime with the SortDescriptor default direction gives Success then Error,
    /// so page 2 holds the Error run. Total counts both filtered rows, not just the rows on the
    /// page.
    /// </summary>
    [Fact]
    public async Task HistoryGridJoinsRunsNewestFirstWithoutSortAndPages()
    {
        var row = await TestDb.Row(db, "HistoryJob");
        await db.SaveChangesAsync();
        foreach (var (start, status) in new[] { (DateTime.Now.AddHours(-2), "Success"), (DateTime.Now.AddDays(1), "Error") })
        {
            var run = db.JobRun.New();
            run.JobStatusID = row.IDJobStatus;
            run.JobStatusSys = status;
            run.StartDateTime = start;
            db.JobRun.Add(run);
        }
        await db.SaveChangesAsync();
        var filter = new FilterDescriptor { Member = "JobName", Operator = "eq", Value = "HistoryJob" };

        var newestFirst = await logic.GetJobHistoryGridDataAsync(new WebApiDataSourceRequest { Filters = [filter] });
        Assert.Equal(["Error", "Success"], newestFirst.Data!.Cast<JobHistoryGridViewModel<int>>().Select(x => x.LastStatus));
        var unfiltered = await logic.GetJobHistoryGridDataAsync(new WebApiDataSourceRequest { Page = 1, PageSize = 1 });
        var top = Assert.Single(unfiltered.Data!.Cast<JobHistoryGridViewModel<int>>());
        Assert.Equal(("HistoryJob", "Error"), (top.JobName, top.LastStatus));

        var secondPage = await logic.GetJobHistoryGridDataAsync(new WebApiDataSourceRequest
        {
            Filters = [filter], Sorts = [new SortDescriptor { Member = "StartDateTime" }], Page = 2, PageSize = 1
        });
        Assert.Equal(2, secondPage.Total);
        Assert.Equal("Error", Assert.Single(secondPage.Data!.Cast<JobHistoryGridViewModel<int>>()).LastStatus);
    }

    /// <summary>
    /// DueJob is a RecordingJob, so its returned message "DueJob ran" is what should be stored as
    /// the run's StatusMessage.
    /// </summary>
    [Fact]
    public async Task ManualRunIsPolledToDoneAndRecordedWithItsMessage()
    {
        int id = await RunAndWait(nameof(DueJob));

        var status = await logic.GetJobStatusAsync(id);
        Assert.Equal("Success", status.LastJobRun.JobStatusSys);
        Assert.Equal("DueJob ran", status.LastJobRun.StatusMessage);
        Assert.NotNull(status.LastJobRun.EndDateTime);
        Assert.Equal("Success", status.LastStatus);
    }

    /// <summary>
    /// The exception text "boom" thrown by ThrowingTestJob becomes the run's message, and the
    /// status row gets a LastErrorDate.
    /// </summary>
    [Fact]
    public async Task FailingJobEndsInErrorWithLastErrorDate()
    {
        int id = await RunAndWait(nameof(ThrowingTestJob));

        var run = await LastRun(id);
        Assert.Equal("Error", run.JobStatusSys);
        Assert.Equal("boom", run.StatusMessage);
        Assert.NotNull((await db.Set<JobStatus<int>>().AsNoTracking().SingleAsync(x => x.IDJobStatus == id)).LastErrorDate);
    }

    /// <summary>
    /// SlowTestJob waits 30 seconds, while TestDb.Until gives up after about 10. The final NOTFOUND
    /// wait can therefore only succeed if StopJobAsync really cancels the run. Waiting for
    /// IsRunning first makes sure the stop hits a live run. A second stop, by name this time, finds
    /// nothing running.
    /// </summary>
    [Fact]
    public async Task StopJobCancelsALongRunAndThenReportsNotRunning()
    {
        var row = await TestDb.Row(db, nameof(SlowTestJob));
        await db.SaveChangesAsync();
        var started = await logic.RunJobAsync(row.IDJobStatus, "tester");
        await TestDb.Until(async () => (await logic.GetRunJobStatusByIdAsync(row.IDJobStatus)).IsRunning);

        var stopped = await logic.StopJobAsync(new StopJobRequestViewModel<int> { JobStatusId = row.IDJobStatus });
        Assert.Equal("Cancelled", stopped.Result);
        await TestDb.Until(() => Task.FromResult(logic.GetRunJobStatus(Guid.Parse(started.TrackingId!)).Status == "NOTFOUND"));

        Assert.Equal("Cancelled", (await LastRun(row.IDJobStatus)).JobStatusSys);
        Assert.Equal("NotRunning", (await logic.StopJobAsync(new StopJobRequestViewModel<int> { JobName = nameof(SlowTestJob) })).Result);
    }

    /// <summary>
    /// All five rows share a one-minute schedule that began five minutes ago. Each job other than
    /// DueJob is excluded for one reason: InactiveJob is inactive, NotDueJob's next run is an hour
    /// away, ManualJob is marked ManualRunOnly, and OtherEnvironmentJob is limited to "Staging".
    /// </summary>
    [Fact]
    public async Task RunJobsStartsOnlyADueActiveJobThatMayRunHere()
    {
        DateTime past = DateTime.Now.AddMinutes(-5);
        foreach (string name in new[] { nameof(DueJob), nameof(InactiveJob), nameof(NotDueJob), nameof(ManualJob), nameof(OtherEnvironmentJob) })
        {
            var row = await TestDb.Row(db, name);
            row.Active = name != nameof(InactiveJob);
            row.Interval = "Minute";
            row.Frequency = 1;
            row.StartDateTime = past;
            row.NextScheduledRun = name == nameof(NotDueJob) ? DateTime.Now.AddHours(1) : past;
            row.ActiveEnvironments = name == nameof(OtherEnvironmentJob) ? "Staging" : null;
        }
        await db.SaveChangesAsync();
        // Runs is static and shared, so it is cleared before RunJobs to count only the runs this
        // call starts.
        RecordingJob.Runs.Clear();

        await JobManager<int>.RunJobs(provider.GetRequiredService<IServiceScopeFactory>(), db);

        await TestDb.Until(() => Task.FromResult(RecordingJob.Runs.ContainsKey(nameof(DueJob))));
        // Once DueJob has run, a short extra wait gives any wrongly started job time to record
        // itself before the key set is checked.
        await Task.Delay(500);
        Assert.Equal([nameof(DueJob)], RecordingJob.Runs.Keys);
        var due = await db.Set<JobStatus<int>>().AsNoTracking().SingleAsync(x => x.JobName == nameof(DueJob));
        // A scheduled start should move NextScheduledRun past now and stamp LastScheduleRun.
        Assert.True(due.NextScheduledRun > DateTime.Now);
        Assert.NotNull(due.LastScheduleRun);
    }

    [Theory]
    [InlineData(LockTypes.SemaphoreSlim)]
    [InlineData(LockTypes.SqlDistributedLock)]
    public async Task ASecondRunOfALockedJobFails(LockTypes lockType)
    {
        // LockType is static, so the finally block puts back SemaphoreSlim for the other tests.
        JobManager.LockType = lockType;
        try
        {
            var wrapper = new JobLockWrapper("LockedJob", lockType, TestDb.ConnectionString);
            // While the handle is held, both the same wrapper and a fresh wrapper for the same
            // name get null.
            var handle = wrapper.TryAcquire();
            Assert.NotNull(handle);
            Assert.Null(wrapper.TryAcquire());
            Assert.Null(new JobLockWrapper("LockedJob", lockType, TestDb.ConnectionString).TryAcquire());

            // JobHelper, run for a locked name, returns this message instead of running.
            var result = await new JobHelper<int>(scope.ServiceProvider, "LockedJob").RunJob();
            Assert.Equal("Job is already running", result.Message);

            // After release, the lock can be taken again by the same wrapper (disposed at once)
            // and by a new wrapper.
            handle.Dispose();
            wrapper.TryAcquire()!.Dispose();
            using var again = new JobLockWrapper("LockedJob", lockType, TestDb.ConnectionString).TryAcquire();
            Assert.NotNull(again);
        }
        finally
        {
            JobManager.LockType = LockTypes.SemaphoreSlim;
        }
    }

    /// <summary>
    /// Round trip through JobResultDto: the plain fields come back unchanged. The exception
    /// survives only as text in ExceptionMessage, so the rebuilt JobResult has no Exception.
    /// </summary>
    [Fact]
    public void JobResultDtoKeepsTheFieldsAndTheExceptionOnlyAsText()
    {
        var result = new JobResult { Success = true, Message = "m", guid = Guid.NewGuid(), Batch = Guid.NewGuid(), SendEmail = true, Data = 5, Exception = new InvalidOperationException("bad") };

        var dto = JobResultDto.FromJobResult(result);
        var back = dto.ToJobResult();

        Assert.Contains("bad", dto.ExceptionMessage);
        Assert.Equal((result.Success, result.Message, result.guid, result.Batch, result.SendEmail, result.Data), (back.Success, back.Message, back.guid, back.Batch, back.SendEmail, back.Data));
        Assert.Null(back.Exception);
    }
}
