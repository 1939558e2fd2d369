/*
 * Holds a request to stop a job, identified by status id, with an optional name and reason.
 */
namespace Talrenia.WebJobs.ViewModels;

public class StopJobRequestViewModel<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public TKey JobStatusId { get; set; }
    public string? JobName { get; set; }
    public string? Reason { get; set; }
}
