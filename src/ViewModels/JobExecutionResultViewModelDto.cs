/*
 * Carries four plain values about a job run: a success flag, the job name, a tracking id and a
 * message.
 */
namespace Talrenia.WebJobs.ViewModels;

public class JobExecutionResultViewModelDto
{
    public bool Success { get; set; }
    public string? JobName { get; set; }
    public string? TrackingId { get; set; }
    public string? Message { get; set; }
}
