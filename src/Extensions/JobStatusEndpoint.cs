namespace Talrenia.WebJobs.Extensions
{
    /// <summary>
    /// Represents the endpoints for job status related operations.
    /// </summary>
    public enum JobStatusEndpoint
    {
        /// <summary>
        /// Manages reading the job status.
        /// </summary>
        JobStatusRead,

        /// <summary>
        /// Retrieves the status of a job.
        /// </summary>
        GetJobStatus,

        /// <summary>
        /// Updates the status of a job.
        /// </summary>
        UpdateJobStatus,

        /// <summary>
        /// Runs a job.
        /// </summary>
        RunJob,

        /// <summary>
        /// Retrieves the run status of a job.
        /// </summary>
        RunJobStatus,

        /// <summary>
        /// Retrieves the run status of a job.
        /// </summary>
        GetRunJobStatus,

        /// <summary>
        /// Stops a running job.
        /// </summary>
        StopJob,

        /// <summary>
        /// Retrieves the list of available jobs.
        /// </summary>
        GetAvailableJobs,

        /// <summary>
        /// Manages reading the job history.
        /// </summary>
        JobHistoryRead,
    }
}
