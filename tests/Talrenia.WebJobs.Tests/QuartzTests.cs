/*
 * Tests for the Quartz integration. RecordingLogger collects every logged line in a static list,
 * and it is registered as the library's ILogger. The first test registers TalreniaJobRunner with
 * an immediate trigger and seeds a due row. It then installs ILoggerLogProvider as Quartz's global
 * log provider and polls until the job's last run has an end time. The other tests check how
 * ILoggerLogProvider filters by level and formats messages, and that ConsoleLogProvider writes to
 * Console.Out.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Quartz;
using Quartz.Logging;
using Talrenia.Common.Helpers;
using Talrenia.WebJobs.Entities;
using Talrenia.WebJobs.QuartzJob;
using Xunit;

namespace Talrenia.WebJobs.Tests;

/// <summary>
/// Lines is static because a scoped registration yields a new instance per scope. Adds are locked
/// because entries can arrive from scheduler threads.
/// </summary>
public class RecordingLogger : Talrenia.Common.Helpers.ILogger
{
    public static readonly List<(LogEntryErrorLevel Level, string Message)> Lines = new();
    public string? Source { get; set; }
    public void LogMessage(LogEntryErrorLevel level, string message)
    {
        lock (Lines) { Lines.Add((level, message)); }
    }
}

public class QuartzTests
{
    [Fact]
    public async Task SchedulerFiresTheRunnerWhichRunsADueJobAndLogsThroughILoggerLogProvider()
    {
        var services = new ServiceCollection();
        services.AddScoped<Talrenia.Common.Helpers.ILogger, RecordingLogger>();
        services.AddQuartz(q => q
            .AddJob<TalreniaJobRunner<int>>(j => j.WithIdentity("runner"))
            .AddTrigger(t => t.ForJob("runner").StartNow()));
        // Only the parameterless overload triggers database creation, so it is called here just
        // for that side effect.
        _ = TestDb.Services();
        using var provider = TestDb.Services(services);
        // The seeding scope is disposed before the scheduler starts, so the runner reads the saved
        // row through its own scope.
        using (var scope = provider.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<WebJobDbContext<int>>();
            var row = await TestDb.Row(db, nameof(QuartzDueJob));
            row.Active = true;
            // A next run one minute in the past makes the active row due as soon as the runner
            // fires.
            row.NextScheduledRun = DateTime.Now.AddMinutes(-1);
            await db.SaveChangesAsync();
        }
        using var logProvider = new ILoggerLogProvider(provider);
        LogProvider.SetCurrentLogProvider(logProvider);
        RecordingLogger.Lines.Clear();

        var scheduler = await provider.GetRequiredService<ISchedulerFactory>().GetScheduler();
        await scheduler.Start();
        try
        {
            await TestDb.Until(async () =>
            {
                // Each poll uses a new scope, so the query runs on a fresh context and sees rows
                // written by the runner.
                using var scope = provider.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<WebJobDbContext<int>>();
                return await db.Set<JobStatus<int>>().AnyAsync(x => x.JobName == nameof(QuartzDueJob) && x.LastJobRun!.EndDateTime != null);
            });
        }
        finally
        {
            await scheduler.Shutdown();
            // The global log provider is reset so it does not outlive this test's service
            // provider.
            LogProvider.SetCurrentLogProvider(null);
        }
        // Quartz's Info messages are expected to reach the ILogger at Information level, tagged
        // "[Info]".
        Assert.Contains(RecordingLogger.Lines, l => l.Level == LogEntryErrorLevel.Information && l.Message.Contains("[Info]"));
    }

    /// <summary>
    /// With a Warn threshold the Info message is dropped, leaving two lines. The Error message is
    /// formatted with its argument into "loud 1" but is still recorded at Information level. The
    /// Warn message has no arguments, so its braces stay literal.
    /// </summary>
    [Fact]
    public void ILoggerLogProviderDropsLevelsBelowItsLogLevel()
    {
        var services = new ServiceCollection().AddScoped<Talrenia.Common.Helpers.ILogger, RecordingLogger>().BuildServiceProvider();
        using var logProvider = new ILoggerLogProvider(services, Quartz.Logging.LogLevel.Warn);
        RecordingLogger.Lines.Clear();

        var logger = logProvider.GetLogger("test");
        logger(Quartz.Logging.LogLevel.Info, () => "quiet");
        logger(Quartz.Logging.LogLevel.Error, () => "loud {0}", null, 1);
        logger(Quartz.Logging.LogLevel.Warn, () => "plain {braces}");

        Assert.Equal(2, RecordingLogger.Lines.Count);
        Assert.Equal(LogEntryErrorLevel.Information, RecordingLogger.Lines[0].Level);
        Assert.EndsWith("[Error] loud 1", RecordingLogger.Lines[0].Message);
        Assert.EndsWith("[Warn] plain {braces}", RecordingLogger.Lines[1].Message);
    }

    /// <summary>
    /// Console.Out is redirected to a StringWriter and always restored in finally. With no
    /// arguments, "{0}" stays in the written text.
    /// </summary>
    [Fact]
    public void ConsoleLogProviderWritesToTheConsole()
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            new ConsoleLogProvider().GetLogger("test")(Quartz.Logging.LogLevel.Info, () => "hello quartz {0}");
        }
        finally
        {
            Console.SetOut(original);
        }
        Assert.Contains("[Info] hello quartz {0}", output.ToString());
    }
}
