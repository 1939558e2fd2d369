/*
 * Carries one job's schedule, error-email settings, latest outcome and audit stamps for a grid
 * row, plus extra display fields. Nothing here computes or validates values, so keeping them
 * consistent is up to whoever fills the object.
 */
using System;

namespace Talrenia.WebJobs.ViewModels
{
    /// <summary>
    /// View model for JobStatus grid display
    /// </summary>
    public class JobStatusGridViewModel
    {
        public int IDJobStatus { get; set; }
        public string JobName { get; set; }
        public bool Active { get; set; }
        public string Interval { get; set; }
        public int? Frequency { get; set; }
        public DateTime? StartDateTime { get; set; }
        public DateTime? LastScheduleRun { get; set; }
        public DateTime? NextScheduledRun { get; set; }
        /// <summary>
        /// The seven weekday flags are independent, and nothing stops all of them being false.
        /// </summary>
        public bool Monday { get; set; }
        public bool Tuesday { get; set; }
        public bool Wednesday { get; set; }
        public bool Thursday { get; set; }
        public bool Friday { get; set; }
        public bool Saturday { get; set; }
        public bool Sunday { get; set; }
        /// <summary>
        /// Time-of-day window held as TimeSpan offsets; either end may be null, and no check
        /// requires the start to precede the end.
        /// </summary>
        public TimeSpan? DailyStartTime { get; set; }
        public TimeSpan? DailyEndTime { get; set; }
        /// <summary>
        /// Kept as a single string, so whatever list format it holds is set by the code that fills
        /// it.
        /// </summary>
        public string ActiveEnvironments { get; set; }
        public bool EmailErrors { get; set; }
        /// <summary>
        /// Stored regardless of EmailErrors; nothing here links the flag to the address.
        /// </summary>
        public string EmailErrorsToAddress { get; set; }
        public DateTime? LastRun { get; set; }
        public string LastStatus { get; set; }
        public string StatusMessage { get; set; }
        public DateTime? LastErrorDate { get; set; }
        public string AddUser { get; set; }
        public DateTime? AddDate { get; set; }
        public string ChangeUser { get; set; }
        public DateTime? ChangeDate { get; set; }

        // Additional fields for display
        public bool Running { get; set; }
        public bool Hidden { get; set; }
        public string DisplayName { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// Null means no minimum value is set.
        /// </summary>
        public int? MinimumFrequencyMinutes { get; set; }
        public bool ManualRunOnly { get; set; }
    }
}
