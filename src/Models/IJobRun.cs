using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Talrenia.Common.EFCore;

namespace Talrenia.Common.Models
{
    /// <summary>
    /// One run of a job, keyed by the same TKey as its job status.
    /// </summary>
    public interface IJobRun<TKey> : Common.Models.IAudit where TKey : struct, IEquatable<TKey>
    {
        /// <summary>
        /// Null while the run has not finished.
        /// </summary>
        DateTime? EndDateTime { get; set; }
        TKey IDJobRun { get; set; }
        TKey JobStatusID { get; set; }
        string JobStatusSys { get; set; }
        DateTime StartDateTime { get; set; }
        string StatusMessage { get; set; }
    }
}
