/*
 * Holds a tracking status as one of three fixed strings set by the factories; a new instance
 * starts as NOTFOUND.
 */
namespace Talrenia.WebJobs.ViewModels;

public class RunJobTrackingStatusViewModel
{
    public string Status { get; set; } = "NOTFOUND";
    public string? Message { get; set; }

    /// <summary>
    /// Only Done carries a message.
    /// </summary>
    public static RunJobTrackingStatusViewModel Done(string? message = null) => new() { Status = "DONE", Message = message };
    public static RunJobTrackingStatusViewModel InProgress() => new() { Status = "INPROGRESS" };
    public static RunJobTrackingStatusViewModel NotFound() => new() { Status = "NOTFOUND" };
}
