/*
 * Holds the outcome of a stop request. Four factories each set a fixed Result code and a message,
 * which names the job where one is given; only Stopped reports success.
 */
namespace Talrenia.WebJobs.ViewModels;

public class StopJobResultViewModel
{
    public string? Result { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// Success here means the stop request was sent, as the message says, not that the job has
    /// ended.
    /// </summary>
    public static StopJobResultViewModel Stopped(string jobName) => new()
    {
        Success = true,
        Result = "Cancelled",
        Message = $"Stop request sent for job '{jobName}'"
    };

    public static StopJobResultViewModel NotRunning(string jobName) => new()
    {
        Success = false,
        Result = "NotRunning",
        Message = $"Job '{jobName}' is not currently running"
    };

    public static StopJobResultViewModel AlreadyCancelled(string jobName) => new()
    {
        Success = false,
        Result = "AlreadyCancelled",
        Message = $"Job '{jobName}' has already been cancelled"
    };

    /// <summary>
    /// Takes no job name, so its message is generic.
    /// </summary>
    public static StopJobResultViewModel NotFound() => new()
    {
        Success = false,
        Result = "NotFound",
        Message = "Job not found"
    };
}
