namespace Talrenia.WebJobs;

/// <summary>
/// What a job run returns; JobResultDto is its serializable copy.
/// </summary>
public class JobResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid guid { get; set; }
    public Guid? Batch { get; set; }
    public bool SendEmail { get; set; }
    public object? Data { get; set; }
    public Exception? Exception { get; set; }
}
