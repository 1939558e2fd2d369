/*
 * Reports whether a job is running along with its latest run's details. Only the job id and the
 * running flag are non-nullable, so run details stay null when absent.
 */
using System;

namespace Talrenia.WebJobs.ViewModels
{
    /// <summary>
    /// ViewModel for returning job run status.
    /// </summary>
    public class RunJobStatusViewModel
    {
        public int JobStatusId { get; set; }
        public bool IsRunning { get; set; }
        public int? LastJobRunId { get; set; }
        public string? Status { get; set; }
        public string? Message { get; set; }
        public DateTime? LastRunStartTime { get; set; }
        public DateTime? LastRunEndTime { get; set; }
        public string? LastRunStatus { get; set; }
        public string? LastRunStatusMessage { get; set; }
    }
}
