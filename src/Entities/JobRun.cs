using Talrenia.Common.Models;

namespace Talrenia.WebJobs.Entities;

/// <summary>
/// One run of a job; JobStatusSys is the SysValue of its SysJobStatus.
/// </summary>
public class JobRun<TKey> : IJobRun<TKey> where TKey : struct, IEquatable<TKey>
{
    public TKey IDJobRun { get; set; }
    public TKey JobStatusID { get; set; }
    public string JobStatusSys { get; set; } = "";
    public DateTime StartDateTime { get; set; }
    public DateTime? EndDateTime { get; set; }
    public string? StatusMessage { get; set; }
}
