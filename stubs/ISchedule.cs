// Stand-in for the maker's Talrenia.Common.Calculations.ISchedule and IScheduleDaily (not served
// by any registry): the schedule members that the job status model reads and writes.
namespace Talrenia.Common.Calculations;

public interface ISchedule
{
    /// <summary>One of Minute, Hour, Day, Week, Month.</summary>
    string Interval { get; set; }
    int? Frequency { get; set; }
    DateTime? StartDateTime { get; set; }
    DateTime? NextScheduledRun { get; set; }
    DateTime? LastScheduleRun { get; set; }
}

public interface IScheduleDaily
{
    bool Monday { get; set; }
    bool Tuesday { get; set; }
    bool Wednesday { get; set; }
    bool Thursday { get; set; }
    bool Friday { get; set; }
    bool Saturday { get; set; }
    bool Sunday { get; set; }
    TimeSpan? DailyStartTime { get; set; }
    TimeSpan? DailyEndTime { get; set; }
}
