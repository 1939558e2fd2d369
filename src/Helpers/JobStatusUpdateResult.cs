namespace Talrenia.WebJobs.Helpers;

/// <summary>
/// Represents the result of a job status update operation (start or end).
/// </summary>
public class JobStatusUpdateResult<TKey> where TKey : struct, IEquatable<TKey>
{
    /// <summary>
    /// Indicates whether the operation was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The updated job status entity if successful.
    /// </summary>
    public Common.Models.IJobStatus<TKey>? JobStatus { get; set; }

    /// <summary>
    /// Error message if the operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Validation errors if any (e.g., for ValidationProblem response).
    /// </summary>
    public Dictionary<string, string[]>? ValidationErrors { get; set; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static JobStatusUpdateResult<TKey> Ok(Common.Models.IJobStatus<TKey> jobStatus) =>
        new() { Success = true, JobStatus = jobStatus };

    /// <summary>
    /// Creates a failure result with an error message.
    /// </summary>
    public static JobStatusUpdateResult<TKey> Fail(string errorMessage) =>
        new() { Success = false, ErrorMessage = errorMessage };

    /// <summary>
    /// Creates a failure result with validation errors.
    /// </summary>
    public static JobStatusUpdateResult<TKey> ValidationError(Dictionary<string, string[]> errors) =>
        new() { Success = false, ValidationErrors = errors };
}
