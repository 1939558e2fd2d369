using Talrenia.WebJobs.Helpers;

namespace Talrenia.WebJobs.Extensions;

/// <summary>
/// Extension methods for registering Job Status API services.
/// </summary>
public static class JobStatusServiceCollectionExtensions
{
    /// <summary>
    /// Registers Job Status API services and configuration.
    /// </summary>
    /// <typeparam name="TKey">The key type for the JobStatus entity.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <param name="configure">Optional configuration action for JobStatusApiOptions.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddJobStatusApi<TKey>(
        this IServiceCollection services,
        Action<JobStatusApiOptions>? configure = null)
        where TKey : struct, IEquatable<TKey>
    {
        // Use BaseJobStatusLogic as default
        return services.AddJobStatusApi<TKey, BaseJobStatusLogic<TKey>>(configure);
    }

    /// <summary>
    /// Registers Job Status API services with a custom logic implementation.
    /// </summary>
    /// <typeparam name="TKey">The key type for the JobStatus entity.</typeparam>
    /// <typeparam name="TLogic">The custom logic implementation type.</typeparam>
    /// <param name="services">The service collection.</param>
    /// <param name="configure">Optional configuration action for JobStatusApiOptions.</param>
    /// <returns>The service collection for chaining.</returns>
    public static IServiceCollection AddJobStatusApi<TKey, TLogic>(
        this IServiceCollection services,
        Action<JobStatusApiOptions>? configure = null)
        where TKey : struct, IEquatable<TKey>
        where TLogic : class, IJobStatusLogic<TKey>
    {
        // Fails fast before any registration, so a null collection never receives partial state.
        ArgumentNullException.ThrowIfNull(services);

        // Options are built once, here, and registered as a singleton, so changes made to this
        // instance after registration are seen by every consumer, while later calls to configure
        // elsewhere are not applied.
        var options = new JobStatusApiOptions();
        // With no configure action, the defaults stay: route "api/JobStatus", read and edit roles
        // set, no anonymous or disabled endpoints.
        configure?.Invoke(options);

        // Register options as singleton
        services.AddSingleton(options);

        // Register the logic implementation
        services.AddScoped<IJobStatusLogic<TKey>, TLogic>();

        // Returned for chaining; calling twice adds a second options singleton and logic
        // registration.
        return services;
    }
}
