/*
 * Declares the data context contract for web jobs: job runs and job statuses are exposed as
 * generic sets over the struct key TKey.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.WebJobs.Entities;

namespace Talrenia.WebJobs.Data
{
    public interface IWebJobDbContext<TKey> : IDbContext, IDisposable
        where TKey : struct, IEquatable<TKey>
    {
        GenericDbSet<IJobRun<TKey>> JobRun { get; }        
        GenericDbSet<IJobStatus<TKey>> JobStatus { get; }        
        /// <summary>
        /// SysJobStatus uses a plain DbSet with no TKey parameter.
        /// </summary>
        DbSet<SysJobStatus> SysJobStatus { get; }
    }
}
