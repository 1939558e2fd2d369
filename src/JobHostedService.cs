/*
 * Runs a background timer that first fires at the next whole minute and then every RunJobsSeconds
 * seconds. On each tick it hands a freshly scoped IWebJobDbContext to JobManager<TKey>.RunJobs.
 * IOptionsMonitor keeps the options field current, but the timer period is read only once, when
 * StartAsync builds the timer.
 */
using Talrenia.WebJobs;
using Talrenia.WebJobs.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Talrenia.WebJobs
{
    public class JobHostedServiceOptions
    {
        /// <summary>
        /// Seconds between ticks after the first one; the default of 15 gives four ticks a minute.
        /// </summary>
        public int RunJobsSeconds { get; set; } = 15;
    }
    public class JobHostedService<TKey> : IHostedService, IDisposable where TKey : struct, IEquatable<TKey>
    {

        private readonly IServiceScopeFactory serviceScopeFactory;
        private System.Threading.Timer _timer;

        private JobHostedServiceOptions options;
        private readonly ILogger<JobHostedService<TKey>> logger;

        public JobHostedService(IServiceScopeFactory serviceScopeFactory, IOptionsMonitor<JobHostedServiceOptions> options, ILogger<JobHostedService<TKey>> logger)
        {
            this.serviceScopeFactory = serviceScopeFactory;
            this.logger = logger;
            options.OnChange(o => this.options = o);
            this.options = options.CurrentValue;
        }

        public Task StartAsync(System.Threading.CancellationToken stoppingToken)
        {
            // At 10:00:42 the due time is 60 - 42 = 18 seconds, so the first tick comes at
            // 10:01:00. At second 0 the wait is a full 60 seconds. The stopping token is not used.
            this._timer = new System.Threading.Timer(DoWork, null, TimeSpan.FromSeconds(60 - DateTime.Now.Second), TimeSpan.FromSeconds(options.RunJobsSeconds));

            return Task.CompletedTask;
        }

        protected virtual void DoWork(object? state)
        {
            // The task is not awaited, so a run that takes longer than the interval overlaps the
            // next one. A failure is logged when the task ends.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // Each tick gets its own scope, so overlapping runs never share a database
                // context.
                using var scope = serviceScopeFactory.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<IWebJobDbContext<TKey>>();
                await JobManager<TKey>.RunJobs(this.serviceScopeFactory, dbContext);                
            }).ContinueWith(t => logger.LogError(t.Exception, "Error running due jobs"), TaskContinuationOptions.OnlyOnFaulted);
        }

        public Task StopAsync(System.Threading.CancellationToken stoppingToken)
        {
            // An infinite due time stops further callbacks without disposing the timer; a tick
            // already under way still finishes.
            _timer?.Change(System.Threading.Timeout.Infinite, 0);

            return Task.CompletedTask;
        }
        public void Dispose()
        {
            _timer?.Dispose();
        }
    }
}
