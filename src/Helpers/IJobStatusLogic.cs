using Kendo.Mvc.UI;
using Talrenia.AspNetCore.Mvc;

namespace Talrenia.WebJobs.Helpers
{
    /// <summary>
    /// Interface for job status logic operations.
    /// Defines the contract for managing background job statuses, executions, and monitoring.
    /// </summary>
    public interface IJobStatusLogic<TKey>
        where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Gets the data for the job status grid.
        /// </summary>
        /// <param name="request">The data source request.</param>
        /// <param name="userName">The username of current user (null for background tasks).</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the data source result.</returns>
        Task<DataSourceResult> GetJobStatusGridDataAsync(WebApiDataSourceRequest request, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the job status for a specific job.
        /// </summary>
        /// <param name="id">The job status identifier.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the job status or null if not found.</returns>
        Task<Common.Models.IJobStatus<TKey>> GetJobStatusAsync(TKey id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Updates the job status.
        /// </summary>
        /// <param name="jobStatus">The job status to update.</param>
        /// <param name="userName">The username of current user (null for background tasks).</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the update result.</returns>
        Task<JobStatusUpdateResult<TKey>> UpdateJobStatusAsync(Common.Models.IJobStatus<TKey> jobStatus, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Runs the selected job.
        /// </summary>
        /// <param name="id">The job status identifier.</param>
        /// <param name="userName">The username of current user (null for background tasks).</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the job run result.</returns>
        Task<ViewModels.JobRunResultViewModel> RunJobAsync(TKey id, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets the status of a running job by tracking ID.
        /// </summary>
        /// <param name="trackingId">The tracking identifier.</param>
        /// <returns>The tracking status model.</returns>
        ViewModels.RunJobTrackingStatusViewModel GetRunJobStatus(Guid trackingId);

        /// <summary>
        /// Gets the status of a running job by job status ID.
        /// This will return all running jobs of the provided job ID.
        /// </summary>
        /// <param name="id">The job status identifier.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the run job status view model with all running instances.</returns>
        Task<ViewModels.RunJobStatusViewModel<TKey>> GetRunJobStatusByIdAsync(TKey id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Stops a running job.
        /// </summary>
        /// <param name="request">Stop job request with job status id and optional tracking id.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the stop job result view model.</returns>
        Task<ViewModels.StopJobResultViewModel> StopJobAsync(ViewModels.StopJobRequestViewModel<TKey> request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Gets all available jobs as keys.
        /// </summary>
        /// <returns>An array of available jobs.</returns>
        string[] GetAvailableJobs();

        /// <summary>
        /// Gets the data for the job history grid.
        /// </summary>
        /// <param name="request">The data source request.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the data source result.</returns>
        Task<DataSourceResult> GetJobHistoryGridDataAsync(WebApiDataSourceRequest request, CancellationToken cancellationToken = default);
    }
}
