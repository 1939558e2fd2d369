namespace Talrenia.WebJobs
{
    /// <summary>
    /// Interface for background task helper.
    /// </summary>
    public interface IBackgroundTaskHelper
    {
        /// <summary>
        /// Gets the task by its identifier.
        /// </summary>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="autoRemove">If enabled, removes task if it's completed or has an error.</param>
        /// <returns>The task state.</returns>
        TaskState GetTask(string taskId, bool autoRemove = true);

        /// <summary>
        /// Runs the task in the background.
        /// </summary>
        /// <param name="instantiateTask">Function to instantiate the task.</param>
        /// <returns>The task state.</returns>
        TaskState RunTaskInBackground(Func<IServiceProvider, IBackgroundTask> instantiateTask);

        /// <summary>
        /// Removes the task by its identifier.
        /// </summary>
        /// <param name="taskId">The task identifier.</param>
        void RemoveTask(string taskId);

        /// <summary>
        /// Event for task progress changed event.
        /// </summary>
        event EventHandler<BackgroundTaskHelperProgressEventArgs> TaskProgressChanged;
    }
}
