/*
 * Backs the job status screens by matching the jobs registered with JobManager against the
 * JobStatus rows in the database. It builds the status and history grids, saves edits with a
 * recalculated next run, and starts, polls and stops job runs. A manual run executes on a
 * background task in its own DI scope. Its outcome goes into a static map under a new Guid, so a
 * later GetRunJobStatus call on any instance of the same closed generic type can poll it. Stopping
 * goes through JobManager by job name, and the name is looked up from the status id when none is
 * given.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.AspNetCore.Mvc;
using Talrenia.AspNetCore.Mvc.Kendo;
using Talrenia.Common.BaseModels.WebJobs;
using Talrenia.Common.Calculations;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Talrenia.WebJobs;
using Talrenia.WebJobs.Data;
using Talrenia.WebJobs.ViewModels;

namespace Talrenia.WebJobs.Helpers;

/// <summary>
/// TKey is a value type, so a row that has not been saved yet is recognised by its key equalling
/// default(TKey); UpdateJobStatusAsync and StopJobAsync both test for this.
/// </summary>
public class BaseJobStatusLogic<TKey>: IJobStatusLogic<TKey>
        where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Context for reads and writes made on the caller's thread; background runs resolve their own
    /// context from serviceScopeFactory instead.
    /// </summary>
    private readonly IWebJobDbContext<TKey> db;
    private readonly IServiceScopeFactory serviceScopeFactory;
    private readonly ILogger<BaseJobStatusLogic<TKey>> logger;

    public BaseJobStatusLogic(IWebJobDbContext<TKey> db, IServiceScopeFactory serviceScopeFactory, ILogger<BaseJobStatusLogic<TKey>> logger)
    {
        this.db = db;
        this.serviceScopeFactory = serviceScopeFactory;
        this.logger = logger;
    }

    // Tracks jobs currently running, keyed by job name
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> RunningJobs = new();

    /// <summary>
    /// Outcomes of manual runs, keyed by the tracking Guid returned from RunJobAsync; an entry
    /// leaves the map only when GetRunJobStatus reads it as finished.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ThreadResult> RunJobThreads = new();

    /// <summary>
    /// Holder shared by the background task and whoever polls it; Result is assigned before
    /// Finished becomes true.
    /// </summary>
    private class ThreadResult
    {
        public JobResult? Result { get; set; }
        
        public bool Finished { get; set; }
    }
    
    
    /// <summary>
    /// Inserts a default inactive JobStatus row for each registered job name that lacks one, saves,
    /// reloads every row and maps the rows to grid rows. Kendo then filters, sorts and pages the
    /// list in memory, sorting by JobName when the request gives no sort; userName is not read.
    /// </summary>
    public virtual async Task<DataSourceResult> GetJobStatusGridDataAsync(WebApiDataSourceRequest request, string userName, CancellationToken cancellationToken = default)
    {
        var jobs = JobManager<TKey>.GetJobs().Select(j => j.Name).ToList();
        var jobStatuses = await this.db.JobStatus.ToListAsync(cancellationToken);
        var data = new List<JobStatusGridViewModel<TKey>>();

        foreach (var job in jobs)
        {
            // Names match exactly and case-sensitively; for example, with jobs A and B registered
            // and a row only for A, one new row is added for B.
            if (jobStatuses.All(js => js.JobName != job))
            {
                var newJobStatus = this.db.JobStatus.New();
                newJobStatus.JobName = job;
                newJobStatus.Active = false;
                newJobStatus.Frequency = 0;
                newJobStatus.Interval = null;
                newJobStatus.StartDateTime = null;
                newJobStatus.ActiveEnvironments = "";
                newJobStatus.EmailErrors = false;
                newJobStatus.EmailErrorsToAddress = "";
                newJobStatus.NextScheduledRun = null;
                newJobStatus.LastJobRunID = null;
                newJobStatus.LastJobRun = null;

                db.JobStatus.Add(newJobStatus);
            }
        }

        // Saved before the reload so the following query returns the inserted rows as they were
        // stored.
        await ((IDbContext)this.db).SaveChangesAsync(cancellationToken);
        jobStatuses = await this.db.JobStatus.ToListAsync(cancellationToken);

        // Add a row for jobs that exist in the system but have no JobStatus record yet.
        foreach (var job in jobs.Where(job => jobStatuses.All(js => js.JobName != job)))
        {
            // These rows carry only JobName and leave IDJobStatus at default(TKey).
            data.Add(new JobStatusGridViewModel<TKey>
            {
                JobName = job
            });
        }

        // Add a row for each JobStatus (whether or not currently registered as a job).
        foreach (var js in jobStatuses)
        {
            // Rows whose job is no longer registered are still listed; this flag only drives
            // CanDelete.
            var isRegistered = jobs.Contains(js.JobName);

            var row = new JobStatusGridViewModel<TKey>
            {
                IDJobStatus = js.IDJobStatus,
                JobName = js.JobName,
                Active = js.Active,
                Interval = js.Interval,
                Frequency = js.Frequency,
                StartDateTime = js.StartDateTime,
                ActiveEnvironments = js.ActiveEnvironments,
                Monday = js.Monday,
                Tuesday = js.Tuesday,
                Wednesday = js.Wednesday,
                Thursday = js.Thursday,
                Friday = js.Friday,
                Saturday = js.Saturday,
                Sunday = js.Sunday,
                DailyStartTime = js.DailyStartTime,
                DailyEndTime = js.DailyEndTime,
                // Delete only when the job is no longer registered in the system
                CanDelete = !isRegistered,
                EmailErrors = js.EmailErrors,
                EmailErrorsToAddress = js.EmailErrorsToAddress
            };

            row.NextScheduledRun = js.NextScheduledRun;
            // An inactive row never shows a stored next run in the grid, although the value in the
            // database is left as it is.
            if (row.Active == false)
            {
                row.NextScheduledRun = null;
            }

            data.Add(row);
        }

        // Paging and sorting run over the in-memory list built above, not over a database query.
        return await data.ToDataSourceResultAsync(request.ToDataSourceRequest(defaultSortField: "JobName"), cancellationToken);
    }

    /// <summary>
    /// LastJobRun is included so callers can read the last run's details; the result is null when
    /// no row has this id.
    /// </summary>
    public virtual async Task<IJobStatus<TKey>?> GetJobStatusAsync(TKey id, CancellationToken cancellationToken = default)
    {
        return await this.db.JobStatus
                                        .Include(x => x.LastJobRun)
                                        .FirstOrDefaultAsync(x => x.IDJobStatus.Equals(id), cancellationToken);
    }

    /// <summary>
    /// Overridable persistence for Job Status:
    /// when <see cref="IJobStatus{TKey}.IDJobStatus"/> is empty, adds a new row;
    /// when non-empty, updates the existing row. In both cases the editable fields are copied and the next scheduled run is recalculated.
    /// </summary>
    public virtual async Task<JobStatusUpdateResult<TKey>> UpdateJobStatusAsync(IJobStatus<TKey> jobStatus, string userName, CancellationToken cancellationToken = default)
    {
        try
        {
            // default(TKey), for example 0 for an int key, marks a row to insert rather than
            // update.
            if (jobStatus.IDJobStatus.Equals(default(TKey)))
            {
                var newJobStatus = this.db.JobStatus.New();
                this.CopyJobStatusProperties(jobStatus, newJobStatus);
                this.RecalculateNextScheduledRun(newJobStatus);
                db.JobStatus.Add(newJobStatus);
                await ((IDbContext)this.db).SaveChangesAsync(cancellationToken);

                return JobStatusUpdateResult<TKey>.Ok(newJobStatus);
            }

            // FindAsync returns an entity the context already tracks before it queries the
            // database; the cancellation token is not passed here.
            var entity = await this.db.JobStatus.FindAsync(jobStatus.IDJobStatus);
            if (entity == null)
            {
                return JobStatusUpdateResult<TKey>.Fail("Job status not found");
            }

            this.CopyJobStatusProperties(jobStatus, entity);
            this.RecalculateNextScheduledRun(entity);
            await ((IDbContext)this.db).SaveChangesAsync(cancellationToken);

            return JobStatusUpdateResult<TKey>.Ok(entity);
        }
        catch (Exception ex)
        {
            // Any failure, including one from SaveChangesAsync, is logged and returned as a Fail
            // result carrying the exception message rather than thrown.
            this.logger.LogError(ex, "Error updating job status");
            return JobStatusUpdateResult<TKey>.Fail($"An error occurred while updating the job status: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the job name, active flag, intervals/frequency, start date/time, active environments,
    /// daily window/per-weekday flags and error e-mail settings. The id is not copied.
    /// </summary>
    protected virtual void CopyJobStatusProperties(IJobStatus<TKey> source, IJobStatus<TKey> destination)
    {
        // NextScheduledRun and LastJobRun are not copied; the callers recompute NextScheduledRun
        // right after this.
        destination.JobName = source.JobName;
        destination.Active = source.Active;
        destination.Interval = source.Interval;
        destination.Frequency = source.Frequency;
        destination.StartDateTime = source.StartDateTime;
        destination.ActiveEnvironments = source.ActiveEnvironments;
        destination.Monday = source.Monday;
        destination.Tuesday = source.Tuesday;
        destination.Wednesday = source.Wednesday;
        destination.Thursday = source.Thursday;
        destination.Friday = source.Friday;
        destination.Saturday = source.Saturday;
        destination.Sunday = source.Sunday;
        destination.DailyStartTime = source.DailyStartTime;
        destination.DailyEndTime = source.DailyEndTime;
        destination.EmailErrors = source.EmailErrors;
        destination.EmailErrorsToAddress = source.EmailErrorsToAddress;
    }

    /// <summary>
    /// Recomputes <see cref="ISchedule.NextScheduledRun"/> using <see cref="DateCalculations"/>.
    /// It clears the value when the start date/time, interval or a positive frequency is missing.
    /// </summary>
    protected virtual void RecalculateNextScheduledRun(IJobStatus<TKey> model)
    {
        // The pattern Frequency is > 0 rejects null, zero and negative values; for example, a
        // start and an interval with frequency 0 give a null next run.
        if (model.StartDateTime is not null && model.Interval != null && model.Frequency is > 0)
        {
            var cal = new DateCalculations();
            // Cleared first, so CalculateNextRun receives the model without any earlier next-run
            // value.
            model.NextScheduledRun = null;
            model.NextScheduledRun = cal.CalculateNextRun(model);
        }
        else
        {
            model.NextScheduledRun = null;
        }
    }

    /// <summary>
    /// Checks that the status row exists, that its name is a registered job and that the job is not
    /// running. It then starts the job in the background and returns at once with a tracking Guid
    /// for GetRunJobStatus, so the caller never waits for the run itself.
    /// </summary>
    public virtual async Task<JobRunResultViewModel> RunJobAsync(TKey id, string userName, CancellationToken cancellationToken = default)
    {
        var jobStatus = await this.db.JobStatus.FindAsync(id);
        if (jobStatus == null)
        {
            return JobRunResultViewModel.Failed("Job not found");
        }

        var jobs = JobManager<TKey>.GetJobs();
        var jobType = jobs.FirstOrDefault(j => j.Name == jobStatus.JobName);
        if (jobType == null)
        {
            return JobRunResultViewModel.Failed($"Job type '{jobStatus.JobName}' not found in system");
        }

        if (await JobManager<TKey>.IsRunning(jobStatus.JobName, this.db))
        {
            return JobRunResultViewModel.Failed("Job is already running");
        }

        try
        {
            var trackingId = Guid.NewGuid();
            var jobName = jobStatus.JobName;

            // A separate scope gives the background job its own services and context, apart from
            // this instance's db; the task disposes the scope when the run ends, and the scope is
            // not disposed on this path otherwise.
            var scope = this.serviceScopeFactory.CreateScope();
            var provider = scope.ServiceProvider;
            // The caller's userName is set on the job's context before JobHelper is built from the
            // same provider.
            var dbContext = provider.GetRequiredService<IWebJobDbContext<TKey>>();
            ((IDbContext)dbContext).UserName = userName;
            var job = new JobHelper<TKey>(provider, jobName);

            // Captured by the task below and also stored in RunJobThreads, so pollers see the same
            // object the task writes to.
            var threadResult = new ThreadResult();

            // Registered before Task.Run, so the finally block always finds the entry to remove.
            RunningJobs[jobName] = new CancellationTokenSource();

            // Start thread
            var t = Task.Run(async () =>
            {
                try
                {
                    // Exceptions are caught here, so every run ends with a Result holding Success
                    // false and the message instead of a faulted task that nobody awaits.
                    threadResult.Result = await job.RunJob();
                }
                catch (Exception ex)
                {
                    this.logger.LogError(ex, "Error running job {JobName}", jobName);

                    threadResult.Result = new JobResult
                    {
                        Success = false,
                        Message = "Error: " + ex.Message
                    };
                }
                finally
                {
                    // The scope is released and the name removed from RunningJobs whether the job
                    // succeeded or threw.
                    scope.Dispose();
                    RunningJobs.TryRemove(jobName, out _);
                }
                // Set last, so a poller that sees Finished true also sees the Result and the
                // cleanup that came before it.
                threadResult.Finished = true;
            });

            // Stored after the task has started; a quick job may already be finished by then,
            // which still works because pollers only read Finished. A new Guid means this call
            // always adds.
            RunJobThreads.AddOrUpdate(trackingId, _ => threadResult, (_, _) => threadResult);

            return JobRunResultViewModel.Started(jobName, trackingId);
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error starting job {JobName}", jobStatus.JobName);
            return JobRunResultViewModel.Failed("Failed to start job: " + ex.Message);
        }
    }

    /// <summary>
    /// Unknown id gives NotFound, an unfinished run gives InProgress, and a finished run gives Done
    /// with its message. The entry is removed on Done, so polling the same Guid again returns
    /// NotFound.
    /// </summary>
    public virtual RunJobTrackingStatusViewModel GetRunJobStatus(Guid trackingId)
    {
        if (RunJobThreads.TryGetValue(trackingId, out var threadResult))
        {
            if (threadResult.Finished)
            {
                // Remove the thread result
                RunJobThreads.TryRemove(trackingId, out _);

                var result = threadResult.Result;
                // A missing Result or message passes null to Done.
                return RunJobTrackingStatusViewModel.Done(result?.Message);
            }
            else
            {
                return RunJobTrackingStatusViewModel.InProgress();
            }
        }
        else
        {
            return RunJobTrackingStatusViewModel.NotFound();
        }
    }

    /// <summary>
    /// Joins the stored last-run details with a live running check from JobManager; it returns null
    /// for an unknown id.
    /// </summary>
    public virtual async Task<RunJobStatusViewModel<TKey>?> GetRunJobStatusByIdAsync(TKey id, CancellationToken cancellationToken = default)
    {
        var jobStatus = await this.db.JobStatus
                                        .Include(x => x.LastJobRun)
                                        .FirstOrDefaultAsync(x => x.IDJobStatus.Equals(id), cancellationToken);

        if (jobStatus == null)
        {
            return null;
        }

        var isRunning = await JobManager<TKey>.IsRunning(jobStatus.JobName, this.db);

        var result = new RunJobStatusViewModel<TKey>
        {
            JobStatusId = jobStatus.IDJobStatus,
            IsRunning = isRunning,
            LastJobRunId= jobStatus.LastJobRunID
        };

        // When no run is linked, the last-run fields keep their defaults while LastJobRunId is
        // still copied.
        if (jobStatus.LastJobRun != null)
        {
            result.LastRunStartTime = jobStatus.LastJobRun.StartDateTime;
            result.LastRunEndTime = jobStatus.LastJobRun.EndDateTime;
            result.LastRunStatus = jobStatus.LastJobRun.JobStatusSys;
            result.LastRunStatusMessage = jobStatus.LastJobRun.StatusMessage;
        }

        return result;
    }

    /// <summary>
    /// A non-empty JobName wins; otherwise a non-default JobStatusId is used to look up the name.
    /// </summary>
    public virtual async Task<StopJobResultViewModel> StopJobAsync(StopJobRequestViewModel<TKey> request,
        CancellationToken cancellationToken = default)
    {
        var jobName = request.JobName;

        if (string.IsNullOrEmpty(jobName))
        {
            // With an empty name and a default id no lookup happens and the check below returns
            // NotFound.
            if (!request.JobStatusId.Equals(default(TKey)))
            {
                // Look up status row by id
                var jobStatus = await this.db.JobStatus.FindAsync(request.JobStatusId);
                if (jobStatus == null)
                {
                    return StopJobResultViewModel.NotFound();
                }

                jobName = jobStatus.JobName;
            }
        }

        if (string.IsNullOrEmpty(jobName))
        {
            return StopJobResultViewModel.NotFound();
        }

        // Stops by name only. Any result other than Cancelled or AlreadyCancelled is reported as
        // NotRunning.
        var result = JobManager<TKey>.StopJob(jobName);

        return result switch
        {
            StopJobResult.Cancelled => StopJobResultViewModel.Stopped(jobName),
            StopJobResult.AlreadyCancelled => StopJobResultViewModel.AlreadyCancelled(jobName),
            _ => StopJobResultViewModel.NotRunning(jobName)
        };
    }

    public virtual string[] GetAvailableJobs()
    {
        var jobs = JobManager<TKey>.GetJobs();
        // OrderBy uses the default string comparer, which depends on the current culture.
        var jobNames = jobs.Select(j => j.Name).OrderBy(name => name).ToArray();
        return jobNames;
    }

    /// <summary>
    /// Inner joins link each run to its JobStatus row and to the SysJobStatus description, so a run
    /// with no matching row in either table is left out. Kendo applies the request to the query
    /// rather than to a loaded list.
    /// </summary>
    public virtual async Task<DataSourceResult> GetJobHistoryGridDataAsync(WebApiDataSourceRequest request, CancellationToken cancellationToken = default)
    {
        var query = from jr in db.JobRun
                   join js in db.JobStatus on jr.JobStatusID equals js.IDJobStatus
                   join s in db.SysJobStatus on jr.JobStatusSys equals s.SysValue
                   select new JobHistoryGridViewModel<TKey>
                   {
                       IDJobRun = jr.IDJobRun,
                       JobStatusID = jr.JobStatusID,
                       JobName = js.JobName,
                        JobStatusSys = jr.JobStatusSys,
                       LastStatus = s.Description,
                       StatusMessage = jr.StatusMessage,
                       StartDateTime = jr.StartDateTime,
                       EndDateTime = jr.EndDateTime
                   };


        // Unlike the status grid, no default sort field is passed here; the default sort is added
        // below instead.
        var dsRequest = request.ToDataSourceRequest();

        // The default StartDateTime descending sort is added whenever no sort was given, so pages
        // follow a fixed order.
        if ((dsRequest.Sorts == null) || !dsRequest.Sorts.Any())
        {
            // Sorts may be null, so a list is created before the default sort is appended.
            if (dsRequest.Sorts == null)
            {
                dsRequest.Sorts = new List<SortDescriptor>();
            }

            dsRequest.Sorts.Add(new SortDescriptor { Member = "StartDateTime", SortDirection = ListSortDirection.Descending });
        }
        
        return await query.ToDataSourceResultAsync(dsRequest, cancellationToken);
    }
}
