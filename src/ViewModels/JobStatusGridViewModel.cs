/*
 * Holds one flat grid row for a scheduled job. It covers the schedule, weekday flags, time-of-day
 * bounds, last-run outcome and audit fields. It also has four fields named as in
 * JobSettingsAttribute.
 */
namespace Talrenia.WebJobs.ViewModels;

public class JobStatusGridViewModel<TKey>
    where TKey : struct, IEquatable<TKey>
{
    public TKey IDJobStatus { get; set; }
    public string JobName { get; set; }
    public bool Active { get; set; }
    public string? Interval { get; set; }
    public int? Frequency { get; set; }
    public DateTime? StartDateTime { get; set; }
    public DateTime? LastScheduleRun { get; set; }
    public DateTime? NextScheduledRun { get; set; }
    /// <summary>
    /// One flag for each weekday; each defaults to false.
    /// </summary>
    public bool Monday { get; set; }
    public bool Tuesday { get; set; }
    public bool Wednesday { get; set; }
    public bool Thursday { get; set; }
    public bool Friday { get; set; }
    public bool Saturday { get; set; }
    public bool Sunday { get; set; }
    public TimeSpan? DailyStartTime { get; set; }
    public TimeSpan? DailyEndTime { get; set; }
    public string? ActiveEnvironments { get; set; }
    public bool EmailErrors { get; set; }
    public string? EmailErrorsToAddress { get; set; }
    public DateTime? LastRun { get; set; }
    public string? LastStatus { get; set; }
    public string? StatusMessage { get; set; }
    public DateTime? LastErrorDate { get; set; }
    public string? AddUser { get; set; }
    public DateTime? AddDate { get; set; }
    public string? ChangeUser { get; set; }
    public DateTime? ChangeDate { get; set; }
    public bool Running { get; set; }
    public bool Hidden { get; set; }
    public string? DisplayName { get; set; }
    public string? Category { get; set; }
    /// <summary>
    /// Nullable here, unlike the int on JobSettingsAttribute, so a row can carry no value.
    /// </summary>
    public int? MinimumFrequencyMinutes { get; set; }
    public bool ManualRunOnly { get; set; }
}
