using Talrenia.Common.Models;

namespace Talrenia.WebJobs.Entities;

/// <summary>
/// One row per job class: its schedule, e-mail settings and the outcome of its last run.
/// </summary>
public class JobStatus<TKey> : IJobStatus<TKey> where TKey : struct, IEquatable<TKey>
{
    public TKey IDJobStatus { get; set; }
    public string JobName { get; set; } = "";
    public bool Active { get; set; }
    public string? ActiveEnvironments { get; set; }
    public bool EmailErrors { get; set; }
    public string? EmailErrorsToAddress { get; set; }
    public DateTime? LastErrorDate { get; set; }
    public TKey? LastJobRunID { get; set; }
    public DateTime? LastRun { get; set; }
    public DateTime? LastScheduleRun { get; set; }
    public string? LastStatus { get; set; }
    public string? Interval { get; set; }
    public int? Frequency { get; set; }
    public DateTime? StartDateTime { get; set; }
    public DateTime? NextScheduledRun { get; set; }
    public bool Monday { get; set; } = true;
    public bool Tuesday { get; set; } = true;
    public bool Wednesday { get; set; } = true;
    public bool Thursday { get; set; } = true;
    public bool Friday { get; set; } = true;
    public bool Saturday { get; set; } = true;
    public bool Sunday { get; set; } = true;
    public TimeSpan? DailyStartTime { get; set; }
    public TimeSpan? DailyEndTime { get; set; }

    /// <summary>
    /// The navigation EF Core maps; the interface reaches it as IJobRun.
    /// </summary>
    public JobRun<TKey>? LastJobRun { get; set; }

    IJobRun<TKey> IJobStatus<TKey>.LastJobRun
    {
        get => LastJobRun!;
        set => LastJobRun = (JobRun<TKey>?)value;
    }
}
