namespace Talrenia.WebJobs.Entities;

/// <summary>
/// The states a run can be in: Running, Success, Error and Cancelled. Description is what the
/// grids show.
/// </summary>
public class SysJobStatus
{
    public string SysValue { get; set; } = "";
    public string Description { get; set; } = "";
}
