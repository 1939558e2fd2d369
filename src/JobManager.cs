using Talrenia.WebJobs.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.Json;
using Talrenia.WebJobs.Entities;
using Microsoft.EntityFrameworkCore;

namespace Talrenia.WebJobs
{
    /// <summary>
    /// Holds a lock type that is not tied to any one instance.
    /// </summary>
    public class JobManager
    {
        /// <summary>
        /// Static, so one value is shared by the whole process rather than set per instance.
        /// </summary>
        public static LockTypes LockType;

        public JobManager()
        {

        }


    }
}
