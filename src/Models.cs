using Talrenia.AspNetCore.Mvc;

namespace Talrenia.WebJobs
{
    /// <summary>
    /// Represents a thread result delegate.
    /// </summary>
    /// <typeparam name="T">The type of the result.</typeparam>
    /// <param name="serviceProvider">The service provider.</param>
    /// <returns>Returns a task that contains the result.</returns>
    public delegate Task<T> ThreadResultDelegate<T>(IServiceProvider serviceProvider);

    /// <summary>
    /// Stop job result.
    /// </summary>
    public enum StopJobResult
    {
        /// <summary>
        /// Job was not running.
        /// </summary>
        NotRunning = 0,
        /// <summary>
        /// Job was successfully cancelled.
        /// </summary>
        Cancelled = 1,
        /// <summary>
        /// Job was already cancelled somewhere else.
        /// </summary>
        AlreadyCancelled = 2
    }
}
