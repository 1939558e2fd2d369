// Stand-in for the maker's Talrenia.Common.Calculations.DateCalculations (not served by any
// registry): works out a schedule's next run after now.
namespace Talrenia.Common.Calculations;

public class DateCalculations
{
    /// <summary>
    /// Steps Frequency units of Interval from StartDateTime until the result is after now, falls on
    /// a weekday whose flag is set and lies within DailyStartTime..DailyEndTime when they are set.
    /// Null when there is no start or no such time within a long search.
    /// </summary>
    public DateTime? CalculateNextRun(ISchedule schedule)
    {
        int frequency = schedule.Frequency ?? 1;
        if (schedule.StartDateTime == null)
        {
            return null;
        }
        if (frequency <= 0)
        {
            throw new ArgumentException("Frequency must be positive", nameof(schedule));
        }
        DateTime start = schedule.StartDateTime.Value;
        DateTime now = DateTime.Now;
        Func<long, DateTime> step = schedule.Interval switch
        {
            "Minute" => n => start.AddMinutes(n * frequency),
            "Hour" => n => start.AddHours(n * frequency),
            "Day" => n => start.AddDays(n * frequency),
            "Week" => n => start.AddDays(7 * n * frequency),
            "Month" => n => start.AddMonths((int)(n * frequency)),
            _ => throw new ArgumentException($"Unknown interval '{schedule.Interval}'", nameof(schedule))
        };

        // Skip straight to the first step after now, then walk on until the daily rules allow it.
        long first = 0;
        if (start <= now)
        {
            double unitMinutes = schedule.Interval switch
            {
                "Minute" => 1, "Hour" => 60, "Day" => 1440, "Week" => 10080, _ => 43800
            };
            first = Math.Max(0, (long)((now - start).TotalMinutes / (unitMinutes * frequency)) - 1);
        }
        for (long n = first; n < first + 100000; n++)
        {
            DateTime candidate = step(n);
            if (candidate > now && Allowed(schedule as IScheduleDaily, candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    private static bool Allowed(IScheduleDaily? daily, DateTime candidate)
    {
        if (daily == null)
        {
            return true;
        }
        bool day = candidate.DayOfWeek switch
        {
            DayOfWeek.Monday => daily.Monday,
            DayOfWeek.Tuesday => daily.Tuesday,
            DayOfWeek.Wednesday => daily.Wednesday,
            DayOfWeek.Thursday => daily.Thursday,
            DayOfWeek.Friday => daily.Friday,
            DayOfWeek.Saturday => daily.Saturday,
            _ => daily.Sunday
        };
        TimeSpan time = candidate.TimeOfDay;
        return day
            && (daily.DailyStartTime == null || time >= daily.DailyStartTime)
            && (daily.DailyEndTime == null || time <= daily.DailyEndTime);
    }
}
