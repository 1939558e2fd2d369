namespace Talrenia.WebJobs;

/// <summary>
/// Implemented by the application's job classes. JobManager finds every concrete implementation,
/// and JobHelper builds it from the service provider and runs it.
/// </summary>
public interface IScheduledJob
{
    /// <summary>
    /// The token is cancelled when the job is stopped.
    /// </summary>
    Task<JobResult> RunAsync(CancellationToken cancellationToken);
}
