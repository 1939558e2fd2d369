/*
 * Describes a job's status record, joining the audit and daily schedule contracts with fields for
 * activation, error e-mail settings and the outcome of the latest run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;
using Talrenia.Common.EFCore;

namespace Talrenia.Common.Models
{
    public interface IJobStatus<TKey> : Common.Models.IAudit, Common.Calculations.IScheduleDaily, Common.Calculations.ISchedule where TKey : struct, IEquatable<TKey>
    {
        bool Active { get; set; }
        string ActiveEnvironments { get; set; }
        bool EmailErrors { get; set; }
        string EmailErrorsToAddress { get; set; }
        TKey IDJobStatus { get; set; }
        string JobName { get; set; }
        DateTime? LastErrorDate { get; set; }
        /// <summary>
        /// Nullable, so a status can hold no run key at all.
        /// </summary>
        TKey? LastJobRunID { get; set; }
        DateTime? LastRun { get; set; }
        DateTime? LastScheduleRun { get; set; }
        string LastStatus { get; set; }

        /// <summary>
        /// Typed as the interface, not an entity.
        /// </summary>
        IJobRun<TKey> LastJobRun { get; set; }
    }
}
