/*
 * Holds a timestamped run result, with factories for a started job carrying its name and tracking
 * id, and for a failure carrying only a message.
 */
namespace Talrenia.WebJobs.ViewModels;

public class JobRunResultViewModel : JobExecutionResultViewModelDto
{
    /// <summary>
    /// Defaults to the UTC creation time; the factories set it again explicitly.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public static JobRunResultViewModel Started(string jobName, Guid trackingId) => new()
    {
        Success = true,
        JobName = jobName,
        TrackingId = trackingId.ToString(),
        Message = $"Job '{jobName}' has been started",
        Timestamp = DateTime.UtcNow
    };

    public static JobRunResultViewModel Failed(string message) => new()
    {
        Success = false,
        Message = message,
        Timestamp = DateTime.UtcNow
    };
}
