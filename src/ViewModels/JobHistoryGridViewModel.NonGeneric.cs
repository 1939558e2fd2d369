/*
 * Holds one job run for a grid row and derives the run's length from its start and end times.
 */
using System;

namespace Talrenia.WebJobs.ViewModels
{
    /// <summary>
    /// View model for JobHistory grid display
    /// </summary>
    public class JobHistoryGridViewModel
    {
        public int IDJobRun { get; set; }
        public int JobStatusID { get; set; }
        public string JobName { get; set; }
        public string JobStatusSys { get; set; }
        public string LastStatus { get; set; }
        public string StatusMessage { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime? EndDateTime { get; set; }
        /// <summary>
        /// Null until EndDateTime is set; otherwise the cast drops fractions, so 10:00:00 to
        /// 10:00:01.5 gives 1500, and an end before the start gives a negative value.
        /// </summary>
        public long? DurationMs => EndDateTime.HasValue
            ? (long)(EndDateTime.Value - StartDateTime).TotalMilliseconds
            : null;
    }
}
