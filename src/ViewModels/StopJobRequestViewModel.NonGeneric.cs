namespace Talrenia.WebJobs.ViewModels
{
    /// <summary>
    /// Request model for stopping a running job.
    /// </summary>
    public class StopJobRequestViewModel
    {
        /// <summary>
        /// Not nullable, so a request that omits it binds as 0.
        /// </summary>
        public int JobStatusId { get; set; }
        public string? JobName { get; set; }
        public string? Reason { get; set; }
    }
}
