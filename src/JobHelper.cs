/*
 * Runs a job with a lock named after it on the context's database. A Running row is saved before
 * the job starts and updated with the outcome afterwards. The finally block releases the lock and
 * the RunningJobs entry even when the status lookup throws.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.WebJobs.Data;

namespace Talrenia.WebJobs;

/// <summary>
/// Runs one job by class name with the services of one scope: takes its lock, records the run in
/// JobRun and on the job's status row, and lets JobManager track and stop it.
/// </summary>
public class JobHelper<TKey> where TKey : struct, IEquatable<TKey>
{
    private readonly IServiceProvider serviceProvider;
    private readonly string jobName;

    public JobHelper(IServiceProvider serviceProvider, string jobName)
    {
        this.serviceProvider = serviceProvider;
        this.jobName = jobName;
    }

    public async Task<JobResult> RunJob()
    {
        var db = serviceProvider.GetRequiredService<IWebJobDbContext<TKey>>();
        var jobLock = new JobLockWrapper(jobName, JobManager.LockType, (db as DbContext)?.Database.GetConnectionString()!);
        // TryAcquire with a zero timeout returns null at once when another holder, in any process
        // on that database, has the lock, and no JobRun row is written then.
        var handle = jobLock.TryAcquire();
        if (handle == null)
        {
            return new JobResult { Success = false, Message = "Job is already running" };
        }

        var cancellationTokenSource = new CancellationTokenSource();
        // The source is registered before the try so that the finally always removes it. The
        // indexer replaces any earlier entry for the same name.
        JobManager<TKey>.RunningJobs[jobName] = cancellationTokenSource;
        try
        {
            // This throws when no status row has this name, and the exception leaves the method
            // after the finally has run.
            var jobStatus = await db.JobStatus.FirstAsync(x => x.JobName == jobName);
            var jobRun = db.JobRun.New();
            jobRun.JobStatusID = jobStatus.IDJobStatus;
            jobRun.JobStatusSys = "Running";
            jobRun.StartDateTime = DateTime.Now;
            db.JobRun.Add(jobRun);
            jobStatus.LastJobRun = jobRun;
            await db.SaveChangesAsync();

            JobResult result;
            try
            {
                Type jobType = JobManager<TKey>.GetJobs().First(j => j.Name == jobName);
                var job = (IScheduledJob)ActivatorUtilities.CreateInstance(serviceProvider, jobType);
                result = await job.RunAsync(cancellationTokenSource.Token);
            }
            catch (Exception ex)
            {
                // A missing class, a failing constructor and a throwing job all become a failed
                // result, so the run row is still closed.
                result = new JobResult { Success = false, Message = ex.Message, Exception = ex };
            }

            jobRun.EndDateTime = DateTime.Now;
            // Cancellation wins here: a stopped LongJob returns Success false yet is recorded as
            // Cancelled, so LastErrorDate stays unchanged.
            jobRun.JobStatusSys = cancellationTokenSource.IsCancellationRequested ? "Cancelled" : result.Success ? "Success" : "Error";
            jobRun.StatusMessage = result.Message;
            jobStatus.LastRun = jobRun.StartDateTime;
            jobStatus.LastStatus = jobRun.JobStatusSys;
            if (jobRun.JobStatusSys == "Error")
            {
                jobStatus.LastErrorDate = jobRun.EndDateTime;
            }
            await db.SaveChangesAsync();
            return result;
        }
        finally
        {
            // The key-and-value overload removes the entry only if it still holds this run's token
            // source.
            JobManager<TKey>.RunningJobs.TryRemove(new KeyValuePair<string, CancellationTokenSource>(jobName, cancellationTokenSource));
            handle.Dispose();
        }
    }
}
