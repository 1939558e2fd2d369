namespace Talrenia.WebJobs.API
{
    /// <summary>
    /// Request model for updating a job status.
    /// </summary>
    /// <typeparam name="TKey">The type of the key used to identify the job status.</typeparam>
    [Serializable]
    public class JobStatusUpdateRequest<TKey>
        : Common.Models.IJobStatus<TKey>
            where TKey : struct, IEquatable<TKey>
    {
        #region Public properties

        /// <inheritdoc/>
        public TKey IDJobStatus { get; set; }

        /// <inheritdoc/>
        public bool Active { get; set; }

        /// <inheritdoc/>
        public string JobName { set; get; } = "";

        /// <inheritdoc/>
        public string Interval { set; get; }

        /// <inheritdoc/>
        public int? Frequency { set; get; }

        /// <inheritdoc/>
        public DateTime? StartDateTime { set; get; }

        /// <inheritdoc/>
        public DateTime? LastRun { set; get; }

        /// <inheritdoc/>
        public DateTime? LastScheduleRun { set; get; }

        /// <inheritdoc/>
        public DateTime? NextScheduledRun { set; get; }

        /// <inheritdoc/>
        public string ActiveEnvironments { set; get; }

        /// <inheritdoc/>
        public TimeSpan? DailyStartTime { set; get; }

        /// <inheritdoc/>
        public TimeSpan? DailyEndTime { set; get; }

        /// <inheritdoc/>
        public bool EmailErrors { set; get; }

        /// <inheritdoc/>
        public string EmailErrorsToAddress { set; get; }

        /// <inheritdoc/>
        public DateTime? LastErrorDate { set; get; }

        /// <inheritdoc/>
        public TKey? LastJobRunID { set; get; }

        /// <inheritdoc/>
        public string LastStatus { set; get; }

        /// <inheritdoc/>
        public Common.Models.IJobRun<TKey> LastJobRun { set; get; }

        /// <inheritdoc/>
        public bool Monday { get; set; } = true;

        /// <inheritdoc/>
        public bool Tuesday { get; set; } = true;

        /// <inheritdoc/>
        public bool Wednesday { get; set; } = true;

        /// <inheritdoc/>
        public bool Thursday { get; set; } = true;

        /// <inheritdoc/>
        public bool Friday { get; set; } = true;

        /// <inheritdoc/>
        public bool Saturday { get; set; } = true;

        /// <inheritdoc/>
        public bool Sunday { get; set; } = true;

        #endregion
    }
}
