/*
 * Serves a back-office view of scheduled jobs. It merges the job types found by JobManager with
 * their database status rows, saves schedule edits and recomputes the next run, starts jobs on a
 * background task and answers polls about them, passes stop requests on, and pages run history. A
 * grid read first inserts a status row for each discovered job that lacks one, then left-joins
 * every row to its last run and that run's status description. A manual run gets its own service
 * scope and DbContext so the work can outlive the HTTP request. A Guid tracking ID maps to a
 * ThreadResult in a static dictionary that GetRunJobStatus reads, and the entry is removed once a
 * poll sees it finished.
 */
using Kendo.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talrenia.Common.Calculations;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.AspNetCore.Mvc;
using Talrenia.WebJobs.Data;
using Talrenia.WebJobs.ViewModels;

namespace Talrenia.WebJobs.Helpers;

/// <summary>
/// TKey is the key type of the job tables. The struct constraint allows the TKey? cast used in the
/// last-run join, and IEquatable allows the Equals(default) checks that detect unsaved records.
/// </summary>
public class BaseJobStatusLogic<TKey> : IJobStatusLogic<TKey>
    where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// The request's own context. Only RunJobAsync resolves a separate context, for the background
    /// job.
    /// </summary>
    private readonly IWebJobDbContext<TKey> db;
    private readonly IServiceScopeFactory serviceScopeFactory;
    private readonly ILogger<BaseJobStatusLogic<TKey>> logger;

    /// <summary>
    /// Keyed by job class name. Static, so it is shared by every instance with the same TKey across
    /// requests. An entry is added after a run is launched and removed in that run's finally block.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CancellationTokenSource> RunningJobs = new ConcurrentDictionary<string, CancellationTokenSource>();
    /// <summary>
    /// Keyed by tracking ID. Entries leave only when GetRunJobStatus sees them finished, so an ID
    /// that is never polled stays here.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, ThreadResult> RunJobThreads = new ConcurrentDictionary<Guid, ThreadResult>();

    /// <summary>
    /// Written by the background task and read by later polling requests.
    /// </summary>
    private class ThreadResult
    {
        public JobResult Result { get; set; }
        /// <summary>
        /// Set only after the finally block, so a poll that reports Done comes after the scope is
        /// disposed and the RunningJobs entry is gone.
        /// </summary>
        public bool Finished { get; set; }
    }

    public BaseJobStatusLogic(IWebJobDbContext<TKey> db,
        IServiceScopeFactory serviceScopeFactory,
        ILogger<BaseJobStatusLogic<TKey>> logger)
    {
        this.db = db;
        this.serviceScopeFactory = serviceScopeFactory;
        this.logger = logger;
    }

    public virtual async Task<DataSourceResult> GetJobStatusGridDataAsync(WebApiDataSourceRequest request,
                                                                           string userName,
                                                                           CancellationToken cancellationToken = default)
    {
        // Registered job types are matched to status rows by Type.Name throughout this class.
        var jobs = JobManager<TKey>.GetJobs();

        var jobStatuses = await db.JobStatus
            .ToListAsync( cancellationToken );

        foreach ( Type job in jobs )
        {
            // A discovered job with no row gets an active row with no schedule. Each insert is
            // saved on its own, and the query below then picks it up.
            if ( !jobStatuses.Any( a => a.JobName == job.Name ) )
            {
                IJobStatus<TKey> ourStatus = db.JobStatus.New();
                ourStatus.JobName = job.Name;
                ourStatus.Active = true;
                db.JobStatus.Add( ourStatus );
                await db.SaveChangesAsync( cancellationToken );
            }
        }

        // Two left joins built from GroupJoin and SelectMany with DefaultIfEmpty. The cast to
        // TKey? lets run IDs match the nullable LastJobRunID. A job that has never run still
        // appears, with LastRun, StatusMessage and LastStatus null.
        var jobStatusQuery = db.JobStatus
            .GroupJoin( db.JobRun,
                        status => status.LastJobRunID,
                        run => (TKey?)run.IDJobRun,
                        ( status, runs ) => new { status, runs } )
            .SelectMany( x => x.runs.DefaultIfEmpty(), ( x, run ) => new { x.status, run } )
            .GroupJoin( db.SysJobStatus,
                        x => x.run.JobStatusSys,
                        sys => sys.SysValue,
                        ( x, sysStatuses ) => new { x.status, x.run, sysStatuses } )
            .SelectMany( x => x.sysStatuses.DefaultIfEmpty(), ( x, sys ) => new JobStatusGridViewModel<TKey>
            {
                Active = x.status.Active,
                IDJobStatus = x.status.IDJobStatus,
                JobName = x.status.JobName,
                LastErrorDate = x.status.LastErrorDate,
                LastRun = x.run.StartDateTime,
                LastStatus = sys.Description,
                StatusMessage = x.run.StatusMessage,
                Interval = x.status.Interval,
                Frequency = x.status.Frequency,
                StartDateTime = x.status.StartDateTime,
                LastScheduleRun = x.status.LastScheduleRun,
                NextScheduledRun = x.status.NextScheduledRun,
                ActiveEnvironments = x.status.ActiveEnvironments,
                Monday = x.status.Monday,
                Tuesday = x.status.Tuesday,
                Wednesday = x.status.Wednesday,
                Thursday = x.status.Thursday,
                Friday = x.status.Friday,
                Saturday = x.status.Saturday,
                Sunday = x.status.Sunday,
                DailyStartTime = x.status.DailyStartTime,
                DailyEndTime = x.status.DailyEndTime,
                EmailErrors = x.status.EmailErrors,
                EmailErrorsToAddress = x.status.EmailErrorsToAddress,
            } );

        // The whole set is loaded because Hidden, Running and the display fields are computed in
        // memory. Filtering, sorting and paging happen afterwards.
        List<JobStatusGridViewModel<TKey>> jobStatusList = await jobStatusQuery.ToListAsync( cancellationToken );

        // Set Running flag from JobManager tracking
        foreach ( var jobStatus in jobStatusList )
        {
            // Rows whose job class is no longer registered stay in the list but are flagged.
            jobStatus.Hidden = !jobs.Any( j => j.Name == jobStatus.JobName );
            // One awaited IsRunning call per row, made one after another.
            jobStatus.Running = await JobManager<TKey>.IsRunning( jobStatus.JobName, db );

            // Stale cancellation detection: job was last reported as Running
            // but tracking says it's not running — the web app stopped
            // before the job could report its actual status
            if ( jobStatus.LastStatus == "Running" && !jobStatus.Running )
            {
                // For example, a last run whose description is "Running" while IsRunning returns
                // false is shown as Error with this message. This only changes the view model, and
                // nothing is written back.
                jobStatus.LastStatus = "Error";
                jobStatus.StatusMessage = "Web application stopped by system";
            }
            else if ( jobStatus.Running )
            {
                // Live tracking overrides whatever status the last run row holds.
                jobStatus.LastStatus = "Running";
            }

            // Set display properties from the job's settings attribute
            Type? jobType = jobs.FirstOrDefault( j => j.Name == jobStatus.JobName );
            if ( jobType != null )
            {
                JobSettingsAttribute? jobAttr = JobManager<TKey>.GetJobAttribute( jobType );
                if ( jobAttr != null )
                {
                    // Falls back to the class name when the attribute has no DisplayName. Without
                    // the attribute, all four fields keep their defaults.
                    jobStatus.DisplayName = jobAttr.DisplayName ?? jobStatus.JobName;
                    jobStatus.Category = jobAttr.Category;
                    jobStatus.MinimumFrequencyMinutes = jobAttr.MinimumFrequencyMinutes;
                    jobStatus.ManualRunOnly = jobAttr.ManualRunOnly;
                }
            }
        }

        // Kendo applies the request's filter, sort and page to the in-memory list.
        return jobStatusList.ToDataSourceResult( request.ToDataSourceRequest() );
    }

    public virtual async Task<IJobStatus<TKey>> GetJobStatusAsync( TKey id,
                                                                    CancellationToken cancellationToken = default )
    {
        // Returns null when no row has this ID. The last run is loaded eagerly for callers that
        // need its details.
        return await db.JobStatus
            .Include( x => x.LastJobRun )
            .FirstOrDefaultAsync( x => x.IDJobStatus.Equals( id ), cancellationToken );
    }

    public virtual async Task<JobStatusUpdateResult<TKey>> UpdateJobStatusAsync( IJobStatus<TKey> jobStatus,
                                                                     string userName,
                                                                     CancellationToken cancellationToken = default )
    {
        try
        {
            // A default key, such as 0 for int or Guid.Empty, means the record has not been saved,
            // so a new row is created.
            if ( jobStatus.IDJobStatus.Equals( default ) )
            {
                var newJobStatus = db.JobStatus.New();
                CopyJobStatusProperties( jobStatus, newJobStatus );
                RecalculateNextScheduledRun( newJobStatus );
                db.JobStatus.Add( newJobStatus );
                await db.SaveChangesAsync( cancellationToken );
                return JobStatusUpdateResult<TKey>.Ok( newJobStatus );
            }
            else
            {
                // An unknown ID returns a failure rather than inserting a new row.
                var existingJobStatus = await db.JobStatus.FindAsync( jobStatus.IDJobStatus );
                if ( existingJobStatus == null )
                {
                    return JobStatusUpdateResult<TKey>.Fail( "Job status not found" );
                }

                CopyJobStatusProperties( jobStatus, existingJobStatus );
                RecalculateNextScheduledRun( existingJobStatus );
                await db.SaveChangesAsync( cancellationToken );
                return JobStatusUpdateResult<TKey>.Ok( existingJobStatus );
            }
        }
        catch ( Exception ex )
        {
            // Any exception, including one from SaveChanges, is logged and returned as a failed
            // result with its message. Nothing is rethrown.
            logger.LogError( ex, "Error updating job status" );
            return JobStatusUpdateResult<TKey>.Fail( $"An error occurred while updating the job status: {ex.Message}" );
        }
    }

    /// <summary>
    /// Copies only name, schedule and e-mail settings. The ID, LastJobRunID, LastErrorDate,
    /// LastScheduleRun and NextScheduledRun are not taken from the input, so callers cannot set
    /// them here.
    /// </summary>
    protected virtual void CopyJobStatusProperties( IJobStatus<TKey> source, IJobStatus<TKey> destination )
    {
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

    protected virtual void RecalculateNextScheduledRun( IJobStatus<TKey> model )
    {
        // The next run is computed only when there is a start time, an interval and a positive
        // frequency. For example, Frequency 0 or a null Interval leaves NextScheduledRun null, so
        // the job has no scheduled run.
        if ( model.StartDateTime.HasValue
            && model.Interval != null
            && model.Frequency != null
            && model.Frequency > 0 )
        {
            var dateCalc = new DateCalculations();
            model.NextScheduledRun = null;
            // Runs after the properties are copied, so the calculation sees the newly saved
            // schedule.
            model.NextScheduledRun = dateCalc.CalculateNextRun( model );
        }
        else
        {
            model.NextScheduledRun = null;
        }
    }

    public virtual async Task<JobRunResultViewModel> RunJobAsync( TKey id, string userName, CancellationToken cancellationToken = default )
    {
        // Find the job status record
        var jobStatus = await db.JobStatus.FindAsync( id );
        // Lookup failures return a failed view model instead of throwing.
        if ( jobStatus == null )
        {
            return JobRunResultViewModel.Failed( "Job not found" );
        }

        // Find the job type by name
        var jobs = JobManager<TKey>.GetJobs();
        // Matched by class name, the same way the grid matches rows to types.
        Type? jobType = jobs.FirstOrDefault( j => j.Name == jobStatus.JobName );

        if ( jobType == null )
        {
            return JobRunResultViewModel.Failed( $"Job type '{jobStatus.JobName}' not found in system" );
        }

        // Check if already running using tracking-based detection
        bool alreadyRunning = await JobManager<TKey>.IsRunning( jobStatus.JobName, db );
        // Returns a failure instead of starting a second run of the same job.
        if ( alreadyRunning )
        {
            return JobRunResultViewModel.Failed( "Job is already running" );
        }

        try
        {
            // Generate tracking ID for client polling
            var trackingId = Guid.NewGuid();

            // Create a NEW scope for the background job and resolve DbContext from it
            // This ensures the DbContext is alive for the entire duration of the job execution
            string jobName = jobStatus.JobName;
            // The scope is not disposed here. The background task takes ownership and disposes it
            // in its finally block.
            IServiceScope scope = serviceScopeFactory.CreateScope();
            IServiceProvider scopedServices = scope.ServiceProvider;
            IWebJobDbContext<TKey> scopedDb = scopedServices.GetRequiredService<IWebJobDbContext<TKey>>();
            // The requesting user is recorded on the job's own context, not on the request's
            // context.
            scopedDb.UserName = userName;

            // Create the job helper with the scoped service provider
            var job = new JobHelper<TKey>( scopedServices, jobName );

            // Start the job in a background task with scoped DbContext alive
            var threadResult = new ThreadResult();

            // Track the running job before it starts, so its finally block always finds the entry
            RunningJobs[jobName] = new CancellationTokenSource();

            // Not awaited, so the method returns the tracking ID at once. The request's
            // cancellationToken is not passed in, so the run continues after the client
            // disconnects.
            Task.Run( async () =>
            {
                try
                {
                    threadResult.Result = await job.RunJob();
                }
                catch ( Exception ex )
                {
                    logger.LogError( ex, "Error running job {JobName}", jobName );
                    // An exception becomes a failed JobResult, so the poller receives "Error: "
                    // followed by the exception message instead of nothing.
                    threadResult.Result = new JobResult { Success = false, Message = "Error: " + ex.Message };
                }
                finally
                {
                    // Dispose the scope when the background job finishes
                    // This properly releases the DbContext and all its connections
                    scope.Dispose();
                    // Removes the tracking entry by job name, whatever the outcome of the run.
                    RunningJobs.TryRemove( jobName, out _ );
                }
                threadResult.Finished = true;
            } );

            // Store the thread result with tracking ID
            RunJobThreads.AddOrUpdate( trackingId,
                key => threadResult,
                ( key, existing ) => threadResult
            );

            // The client polls GetRunJobStatus with this tracking ID.
            return JobRunResultViewModel.Started( jobName, trackingId );
        }
        catch ( Exception ex )
        {
            // Covers failures while creating the scope, resolving the context or building the
            // helper, before any tracking entry exists.
            logger.LogError( ex, "Error starting job {JobName}", jobStatus.JobName );
            return JobRunResultViewModel.Failed( $"Failed to start job: {ex.Message}" );
        }
    }

    public virtual RunJobTrackingStatusViewModel GetRunJobStatus( Guid trackingId )
    {
        // The first poll after completion returns Done and deletes the entry. A second poll with
        // the same ID then gets NotFound, as does an ID that was never issued.
        if ( RunJobThreads.TryGetValue( trackingId, out var threadResult ) )
        {
            if ( threadResult.Finished )
            {
                // Remove the finished job
                RunJobThreads.TryRemove( trackingId, out _ );
                // Null-conditional, so a finished run with no JobResult reports Done with a null
                // message.
                return RunJobTrackingStatusViewModel.Done( threadResult.Result?.Message );
            }
            else
            {
                return RunJobTrackingStatusViewModel.InProgress();
            }
        }

        return RunJobTrackingStatusViewModel.NotFound();
    }

    public virtual async Task<RunJobStatusViewModel<TKey>> GetRunJobStatusByIdAsync(
        TKey id,
        CancellationToken cancellationToken = default)
    {
        var jobStatus = await db.JobStatus
            .Include(x => x.LastJobRun)
            .FirstOrDefaultAsync(x => x.IDJobStatus.Equals(id), cancellationToken);

        if (jobStatus == null)
        {
            // Callers must handle null for an unknown ID.
            return null;
        }

        // Running state comes from JobManager tracking, not from the last run row.
        bool isRunning = await JobManager<TKey>.IsRunning(jobStatus.JobName, db);

        var result = new RunJobStatusViewModel<TKey>
        {
            JobStatusId = jobStatus.IDJobStatus,
            IsRunning = isRunning,
            LastJobRunId = jobStatus.LastJobRunID
        };

        // For a job that has never run, the last-run fields keep their defaults.
        if (jobStatus.LastJobRun != null)
        {
            result.LastRunStartTime = jobStatus.LastJobRun.StartDateTime;
            result.LastRunEndTime = jobStatus.LastJobRun.EndDateTime;
            result.LastRunStatus = jobStatus.LastJobRun.JobStatusSys;
            result.LastRunStatusMessage = jobStatus.LastJobRun.StatusMessage;
        }

        return result;
    }

    public virtual async Task<StopJobResultViewModel> StopJobAsync( StopJobRequestViewModel<TKey> request,  CancellationToken cancellationToken = default)
    {
        string jobName = request.JobName;

        // A supplied JobName takes precedence. The ID is only looked up when the name is empty and
        // the ID is not the default.
        if (string.IsNullOrEmpty(jobName) && !request.JobStatusId.Equals(default))
        {
            var jobStatus = await db.JobStatus.FindAsync(request.JobStatusId);
            if (jobStatus == null)
            {
                return StopJobResultViewModel.NotFound();
            }
            jobName = jobStatus.JobName;
        }

        // Reached when neither a name nor a usable ID was given.
        if (string.IsNullOrEmpty(jobName))
        {
            return StopJobResultViewModel.NotFound();
        }

        var result = JobManager<TKey>.StopJob(jobName);

        // Any result other than the two cancel outcomes is reported as not running.
        return result switch
        {
            StopJobResult.Cancelled => StopJobResultViewModel.Stopped(jobName),
            StopJobResult.AlreadyCancelled => StopJobResultViewModel.AlreadyCancelled(jobName),
            _ => StopJobResultViewModel.NotRunning(jobName)
        };
    }

    public virtual string[] GetAvailableJobs()
    {
        // Lists registered class names, sorted with the default string comparer.
        return JobManager<TKey>.GetJobs()
            .Select( j => j.Name )
            .OrderBy( name => name )
            .ToArray();
    }

    // ── Job History ────────────────────────────────────────

    public virtual async Task<DataSourceResult> GetJobHistoryGridDataAsync( WebApiDataSourceRequest request,
                                                                             CancellationToken cancellationToken = default )
    {
        // Inner joins, so a run is left out when it has no matching status row or system status.
        // The query stays an IQueryable so Kendo can translate paging into the database query.
        var historyQuery = db.JobRun
            .Join( db.JobStatus,
                a => a.JobStatusID,
                b => b.IDJobStatus,
                ( a, b ) => new { JobRun = a, Status = b } )
            .Join( db.SysJobStatus,
                a => a.JobRun.JobStatusSys,
                s => s.SysValue,
                ( a, s ) => new JobHistoryGridViewModel<TKey>
                {
                    IDJobRun = a.JobRun.IDJobRun,
                    JobStatusID = a.JobRun.JobStatusID,
                    JobName = a.Status.JobName,
                    JobStatusSys = a.JobRun.JobStatusSys,
                    LastStatus = s.Description,
                    StatusMessage = a.JobRun.StatusMessage,
                    StartDateTime = a.JobRun.StartDateTime,
                    EndDateTime = a.JobRun.EndDateTime
                } );

        // Converted first so the sort list can be changed before the query runs.
        DataSourceRequest dataSourceRequest = request.ToDataSourceRequest();

        // Without an explicit sort, show the newest runs first, so pages follow a fixed order
        if ( dataSourceRequest.Sorts == null || !dataSourceRequest.Sorts.Any() )
        {
            if ( dataSourceRequest.Sorts == null )
            {
                dataSourceRequest.Sorts = new List<SortDescriptor>();
            }
            dataSourceRequest.Sorts.Add( new SortDescriptor { Member = "StartDateTime", SortDirection = ListSortDirection.Descending } );
        }

        // Filtering, the sort and paging are applied to the query before it runs, rather than to
        // loaded rows.
        return await historyQuery.ToDataSourceResultAsync( dataSourceRequest, cancellationToken );
    }
}
