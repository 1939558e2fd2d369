/*
 * Hosts the job library as a sample web app. It registers the PostgreSQL job context, the status
 * API with anonymous access and the hosted job service bound to configuration, creates the schema
 * before serving, then maps the endpoints. The three sample jobs either finish at once, wait
 * thirty seconds unless cancelled, or throw.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.WebJobs;
using Talrenia.WebJobs.API;
using Talrenia.WebJobs.Data;
using Talrenia.WebJobs.Entities;
using Talrenia.WebJobs.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddDbContext<WebJobDbContext<int>>(o => o.UseNpgsql(builder.Configuration.GetConnectionString("WebJobs")));
// The interface resolves to the same scoped context instance, so both names share one context
// within a scope.
builder.Services.AddScoped<IWebJobDbContext<int>>(sp => sp.GetRequiredService<WebJobDbContext<int>>());
builder.Services.AddAuthorization();
builder.Services.AddJobStatusApi<int>(o => o.AllowAnonymous = true);
builder.Services.Configure<JobHostedServiceOptions>(builder.Configuration.GetSection("JobHostedServiceOptions"));
builder.Services.AddHostedService<JobHostedService<int>>();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // A scope is needed because the context is scoped. EnsureCreated builds the tables only when
    // the database has none, and it applies no migrations.
    scope.ServiceProvider.GetRequiredService<WebJobDbContext<int>>().Database.EnsureCreated();
}

app.MapJobStatusEndpoints<int>();
app.Run();

/// <summary>
/// Finishes at once with a message.
/// </summary>
[JobSettings(DisplayName = "Quick job", Category = "Examples")]
public class QuickJob : IScheduledJob
{
    public Task<JobResult> RunAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new JobResult { Success = true, Message = $"Quick job done at {DateTime.Now:T}" });
}

/// <summary>
/// Works for 30 seconds unless it is stopped.
/// </summary>
public class LongJob : IScheduledJob
{
    public async Task<JobResult> RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancelling the token makes Delay throw, and the catch below turns a stop into a
            // failure result rather than an exception.
            await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            return new JobResult { Success = true, Message = "Long job finished" };
        }
        catch (OperationCanceledException)
        {
            return new JobResult { Success = false, Message = "Long job stopped" };
        }
    }
}

/// <summary>
/// Always fails.
/// </summary>
public class FailingJob : IScheduledJob
{
    /// <summary>
    /// The throw happens during the call itself, not inside a returned task.
    /// </summary>
    public Task<JobResult> RunAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("Failing job always throws");
}

public partial class Program
{
}
