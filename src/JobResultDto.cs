/*
 * Carries a JobResult in a flat shape. FromJobResult copies each field and turns the exception
 * into its ToString text; ToJobResult copies the fields back but leaves Exception null, since only
 * that text survives.
 */
namespace Talrenia.WebJobs;

public class JobResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid guid { get; set; }
    public Guid? Batch { get; set; }
    public bool SendEmail { get; set; }
    public object? Data { get; set; }
    /// <summary>
    /// Holds the exception's ToString output, which includes type, message and stack trace, or null
    /// when there was no exception.
    /// </summary>
    public string? ExceptionMessage { get; set; }
    
    public static JobResultDto FromJobResult(JobResult result) =>
        new JobResultDto
        {
            Success = result.Success,
            Message = result.Message,
            guid = result.guid,
            Batch = result.Batch,
            SendEmail = result.SendEmail,
            Data = result.Data,
            ExceptionMessage = result.Exception?.ToString()
        };

    public JobResult ToJobResult() =>
        new JobResult
        {
            Success = this.Success,
            Message = this.Message,
            guid = this.guid,
            Batch = this.Batch,
            SendEmail = this.SendEmail,
            Data = this.Data,
            Exception = null 
        };
}
