/*
 * Finds job classes by reflection and loads the active job records whose next run is due. It keeps
 * only those allowed in the current host environment, backed by a known class, not manual-only and
 * not already running in this process. For each kept job it advances and saves the schedule, then
 * starts the job on a background task. Running state lives only in the static RunningJobs
 * dictionary, through which StopJob cancels a run.
 */
using Talrenia.WebJobs.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.Json;
using Talrenia.WebJobs.Entities;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.WebJobs
{
    public class JobManager
    {
        public static LockTypes LockType;

        public JobManager()
        {

        }


    }

    /// <summary>
    /// Finds the job classes, tracks their runs in this process, stops them and starts the due ones.
    /// </summary>
    public static class JobManager<TKey> where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// The cancellation source of each job running in this process, keyed by job class name.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, CancellationTokenSource> RunningJobs = new ConcurrentDictionary<string, CancellationTokenSource>();

        /// <summary>
        /// Every concrete IScheduledJob class in the loaded assemblies.
        /// </summary>
        public static List<Type> GetJobs()
        {
            // Dynamic assemblies are skipped. When an assembly loads only in part, the types that
            // did load are kept and the null entries dropped, so one bad assembly does not stop
            // discovery.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic)
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>().ToArray(); }
                })
                .Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(IScheduledJob).IsAssignableFrom(t))
                .ToList();
        }

        public static JobSettingsAttribute? GetJobAttribute(Type jobType)
        {
            // Only an attribute declared on the class itself counts, not an inherited one; null
            // when the class has none.
            return jobType.GetCustomAttributes(typeof(JobSettingsAttribute), false).OfType<JobSettingsAttribute>().FirstOrDefault();
        }

        public static Task<bool> IsRunning(string jobName, IWebJobDbContext<TKey> db)
        {
            // The database is not consulted, so a job running in another process counts as not
            // running here.
            return Task.FromResult(RunningJobs.ContainsKey(jobName));
        }

        public static StopJobResult StopJob(string jobName)
        {
            // Returns NotRunning when there is no entry and AlreadyCancelled when cancellation was
            // requested before. Otherwise it cancels the token. The entry stays in the dictionary
            // either way.
            if (!RunningJobs.TryGetValue(jobName, out var cancellationTokenSource))
            {
                return StopJobResult.NotRunning;
            }
            if (cancellationTokenSource.IsCancellationRequested)
            {
                return StopJobResult.AlreadyCancelled;
            }
            cancellationTokenSource.Cancel();
            return StopJobResult.Cancelled;
        }

        /// <summary>
        /// Starts every active, due job that may run in this environment and is not running, each
        /// in its own scope, without waiting for it. Its next run is worked out and saved first.
        /// </summary>
        public static async Task RunJobs(IServiceScopeFactory serviceScopeFactory, IWebJobDbContext<TKey> db)
        {
            // This one local timestamp serves both as the due cutoff and as the LastScheduleRun
            // stamp.
            DateTime now = DateTime.Now;
            List<Type> jobs = GetJobs();
            string? environment;
            using (var scope = serviceScopeFactory.CreateScope())
            {
                // This is null when no IHostEnvironment is registered, and then every job that
                // names environments is skipped.
                environment = scope.ServiceProvider.GetService<IHostEnvironment>()?.EnvironmentName;
            }

            var dueJobs = await db.JobStatus
                .Where(j => j.Active && j.NextScheduledRun != null && j.NextScheduledRun <= now)
                .ToListAsync();
            foreach (var jobStatus in dueJobs)
            {
                // A blank ActiveEnvironments lets the job run anywhere. Otherwise entries split on
                // commas or semicolons are trimmed and compared without case, so "Staging;
                // Production" matches "production".
                if (!string.IsNullOrWhiteSpace(jobStatus.ActiveEnvironments)
                    && !jobStatus.ActiveEnvironments.Split(',', ';').Any(e => e.Trim().Equals(environment, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }
                // Matching is on the short class name, so when two classes in different namespaces
                // share a name, the first one found wins.
                Type? jobType = jobs.FirstOrDefault(j => j.Name == jobStatus.JobName);
                if (jobType == null || GetJobAttribute(jobType)?.ManualRunOnly == true || await IsRunning(jobStatus.JobName, db))
                {
                    continue;
                }

                // The schedule moves forward and is saved before the job starts, so a later tick's
                // query no longer sees the job as due while it still runs.
                jobStatus.LastScheduleRun = now;
                jobStatus.NextScheduledRun = new Talrenia.Common.Calculations.DateCalculations().CalculateNextRun(jobStatus);
                await db.SaveChangesAsync();

                // The background task takes only the name and its own scope, never this db
                // context.
                string jobName = jobStatus.JobName;
                _ = Task.Run(async () =>
                {
                    using var scope = serviceScopeFactory.CreateScope();
                    // The task is not awaited, so RunJobs returns once every due job has been
                    // started.
                    await new JobHelper<TKey>(scope.ServiceProvider, jobName).RunJob();
                });
            }
        }
    }
}
