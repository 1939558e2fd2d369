/*
 * Holds the running state of one job status record with details of its latest run; LastJobRunId is
 * a nullable TKey, so it can be left empty.
 */
namespace Talrenia.WebJobs.ViewModels;
public class RunJobStatusViewModel<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public TKey JobStatusId { get; set; }
    public bool IsRunning { get; set; }
    public TKey? LastJobRunId { get; set; }
    public string? Status { get; set; }
    public string? Message { get; set; }
    public DateTime? LastRunStartTime { get; set; }
    public DateTime? LastRunEndTime { get; set; }
    public string? LastRunStatus { get; set; }
    public string? LastRunStatusMessage { get; set; }
}
