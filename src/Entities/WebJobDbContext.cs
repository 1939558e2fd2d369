using Microsoft.EntityFrameworkCore;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;
using Talrenia.WebJobs.Data;

namespace Talrenia.WebJobs.Entities;

/// <summary>
/// EF Core context over the JobStatus, JobRun and SysJobStatus tables. Register it with UseNpgsql
/// and call Database.EnsureCreated() once at start; the SysJobStatus rows are seeded.
/// </summary>
public class WebJobDbContext<TKey> : DbContext, IWebJobDbContext<TKey> where TKey : struct, IEquatable<TKey>
{
    static WebJobDbContext()
    {
        // The job code stamps runs with local times, which PostgreSQL's timestamptz refuses.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public WebJobDbContext(DbContextOptions<WebJobDbContext<TKey>> options) : base(options)
    {
        JobStatus = GenericDbSet<IJobStatus<TKey>>.For(Set<JobStatus<TKey>>());
        JobRun = GenericDbSet<IJobRun<TKey>>.For(Set<JobRun<TKey>>());
    }

    /// <summary>
    /// The user the current changes are made for, as set by RunJobAsync.
    /// </summary>
    public string? UserName { get; set; }

    public GenericDbSet<IJobStatus<TKey>> JobStatus { get; }
    public GenericDbSet<IJobRun<TKey>> JobRun { get; }
    public DbSet<SysJobStatus> SysJobStatus => Set<SysJobStatus>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<JobStatus<TKey>>(b =>
        {
            b.ToTable("JobStatus");
            b.HasKey(x => x.IDJobStatus);
            b.HasOne(x => x.LastJobRun).WithMany().HasForeignKey(x => x.LastJobRunID);
        });
        modelBuilder.Entity<JobRun<TKey>>(b =>
        {
            b.ToTable("JobRun");
            b.HasKey(x => x.IDJobRun);
        });
        modelBuilder.Entity<SysJobStatus>(b =>
        {
            b.ToTable("SysJobStatus");
            b.HasKey(x => x.SysValue);
            b.HasData(new[] { "Running", "Success", "Error", "Cancelled" }
                .Select(s => new SysJobStatus { SysValue = s, Description = s }));
        });
    }
}
