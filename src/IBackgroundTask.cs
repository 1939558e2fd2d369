namespace Talrenia.WebJobs
{
    /// <summary>
    /// Interface for background task.
    /// </summary>
    public interface IBackgroundTask
    {
        /// <summary>
        /// Runs the task and returns the result.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>The result object.</returns>
        Task<object> RunTask(CancellationToken cancellationToken = default);

        /// <summary>
        /// Event for task progress changed event.
        /// </summary>
        event EventHandler<BackgroundTaskProgressEventArgs> ProgressChanged;
    }
}
