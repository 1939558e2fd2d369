/*
 * Runs as a Quartz job that logs an entry and hands each firing to JobManager.RunJobs with its
 * injected database context and scope factory. The execution context is not read, so every trigger
 * runs the same pass.
 */
using System;
using Quartz;

namespace Talrenia.WebJobs.QuartzJob;

public class TalreniaJobRunner<TKey> : IJob where TKey : struct, IEquatable<TKey>
{
    readonly Talrenia.WebJobs.Data.IWebJobDbContext<TKey> db;
    readonly IServiceScopeFactory serviceScopeFactory;
    readonly Microsoft.Extensions.Logging.ILogger<TalreniaJobRunner<TKey>> _logger;

    public TalreniaJobRunner(Talrenia.WebJobs.Data.IWebJobDbContext<TKey> db, IServiceScopeFactory serviceScopeFactory, Microsoft.Extensions.Logging.ILogger<TalreniaJobRunner<TKey>> logger)
    {
        this.db = db;
        this.serviceScopeFactory = serviceScopeFactory;
        _logger = logger;
    }

    public virtual async Task Execute(IJobExecutionContext context)
    {
        _logger.LogInformation("TalreniaJobRunner Execute");
        await JobManager<TKey>.RunJobs(serviceScopeFactory, db);
    }
}
