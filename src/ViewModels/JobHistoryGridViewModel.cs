/*
 * Holds one row of job-run history for a grid.
 */
namespace Talrenia.WebJobs.ViewModels;

public class JobHistoryGridViewModel<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public TKey IDJobRun { get; set; }
    public TKey JobStatusID { get; set; }
    public string JobName { get; set; }
    public string? JobStatusSys { get; set; }
    public string? LastStatus { get; set; }
    public string? StatusMessage { get; set; }
    public DateTime StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
    /// <summary>
    /// Null while there is no end time; otherwise whole milliseconds, so a 2.5 s run gives 2500,
    /// with any fraction cut off by the cast.
    /// </summary>
    public long? DurationMs => EndDateTime.HasValue ? (long)(EndDateTime.Value - StartDateTime).TotalMilliseconds : null;
}
