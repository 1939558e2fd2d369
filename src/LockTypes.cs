namespace Talrenia.WebJobs
{
    /// <summary>
    /// Represents the types of locks used for job execution.
    /// </summary>
    public enum LockTypes
    {
        /// <summary>
        /// Represents a lock that uses a semaphore to control the number of concurrent processes.
        /// </summary>
        SemaphoreSlim,

        /// <summary>
        /// Represents a distributed lock held in a SQL Server database.
        /// </summary>
        SqlDistributedLock
    }
}
