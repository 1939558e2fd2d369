/*
 * Registers minimal-API HTTP endpoints over an IJobStatusLogic<TKey> service under one route
 * group, configured by a JobStatusApiOptions taken from the service provider.
 * MapJobStatusEndpoints builds the group and maps each endpoint not listed in DisabledEndpoints
 * through its private Map method. It then passes the finished group to an optional
 * ConfigureEndpoints callback. Each handler resolves the logic service per request, passes the
 * caller's name where the call takes one, and turns the result into an HTTP result. Each Map
 * method then calls ApplyReadAuthorization or ApplyEditAuthorization; both feed
 * ApplyAuthorization, which picks one access rule per endpoint by fixed precedence.
 */
using Talrenia.WebJobs.Extensions;
using Talrenia.WebJobs.Helpers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Talrenia.WebJobs.API;

/// <summary>
/// Provides extension methods for mapping Job Status API endpoints to an IEndpointRouteBuilder.
/// </summary>
public static class JobStatusEndpointExtensions
{
    /// <summary>
    /// Maps all Job Status API endpoints to the specified route builder.
    /// </summary>
    /// <typeparam name="TKey">The key type for jobs.</typeparam>
    /// <param name="endpoints">The endpoint route builder.</param>
    /// <returns>A RouteGroupBuilder for further configuration.</returns>
    public static RouteGroupBuilder MapJobStatusEndpoints<TKey>(
        this IEndpointRouteBuilder endpoints)
        where TKey : struct, IEquatable<TKey>
    {
        // When no options instance is registered, a fresh default one is used, so mapping still
        // succeeds and the options class's own defaults decide routes and access.
        var options = endpoints.ServiceProvider.GetService<JobStatusApiOptions>() ?? new JobStatusApiOptions();
        // Leading and trailing slashes are stripped, so "/api/jobs/" becomes "api/jobs" before it
        // is used as the group prefix.
        var prefix = options.RoutePrefix.Trim('/');
        
        // Tags, description and OpenAPI metadata set on the group apply to every endpoint mapped
        // into it below.
        var group = endpoints.MapGroup(prefix)
            .WithTags("Job Status")
            .WithDescription("Endpoints for managing scheduled jobs, viewing job status, running jobs manually, and viewing job history.")
            .WithOpenApi();

        // Map endpoints based on what's not disabled
        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.JobStatusRead))
        {
            // Each check is independent: an endpoint in DisabledEndpoints is never mapped, so its
            // route does not exist rather than being refused at request time.
            MapJobStatusRead<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.GetJobStatus))
        {
            MapGetJobStatus<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.UpdateJobStatus))
        {
            MapUpdateJobStatus<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.RunJob))
        {
            MapRunJob<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.RunJobStatus))
        {
            MapRunJobStatus<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.GetRunJobStatus))
        {
            MapGetRunJobStatus<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.StopJob))
        {
            MapStopJob<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.GetAvailableJobs))
        {
            MapGetAvailableJobs<TKey>(group, options);
        }

        if (!options.DisabledEndpoints.Contains(JobStatusEndpoint.JobHistoryRead))
        {
            MapJobHistoryRead<TKey>(group, options);
        }

        // Runs after all enabled endpoints are mapped, so the callback can add conventions to the
        // whole group; a null callback is skipped.
        options.ConfigureEndpoints?.Invoke(group, options);

        return group;
    }

    private static void MapJobStatusRead<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        var builder = group.MapPost("JobStatusRead", async (HttpContext context, [FromServices] IJobStatusLogic<TKey> logic, [FromBody] Talrenia.AspNetCore.Mvc.WebApiDataSourceRequest request, CancellationToken cancellationToken) =>
            {
                // Null-conditional access lets an unauthenticated or anonymous caller through with
                // a null username instead of throwing.
                var username = context.User?.Identity?.Name;
                var result = await logic.GetJobStatusGridDataAsync(request, username, cancellationToken);
                return Results.Ok(result);
            })
            .Produces<Kendo.Mvc.UI.DataSourceResult>();

        ApplyReadAuthorization(builder, options, JobStatusEndpoint.JobStatusRead);
    }

    private static void MapGetJobStatus<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        // The {id} route segment is bound straight to TKey by the framework, so a value that
        // cannot be parsed as TKey is rejected before the handler runs.
        var builder = group.MapGet("GetJobStatus/{id}", async ([FromServices] IJobStatusLogic<TKey> logic, TKey id, CancellationToken cancellationToken) =>
            {
                var result = await logic.GetJobStatusAsync(id, cancellationToken);
                // A null status from the logic maps to 404; anything else is returned with 200.
                return result != null ? Results.Ok(result) : Results.NotFound();
            })
            .Produces<JobStatusUpdateRequest<TKey>>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        ApplyReadAuthorization(builder, options, JobStatusEndpoint.GetJobStatus);
    }

    private static void MapUpdateJobStatus<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        var builder = group.MapPost("UpdateJobStatus", async (HttpContext context, [FromServices] IJobStatusLogic<TKey> logic, [FromBody] JobStatusUpdateRequest<TKey> request, CancellationToken cancellationToken) =>
            {
                var username = context.User?.Identity?.Name;
                var result = await logic.UpdateJobStatusAsync(request, username, cancellationToken);

                // On failure, field-level ValidationErrors take precedence over ErrorMessage: with
                // errors present the response is a validation problem, otherwise a plain 400
                // carrying the message.
                if (!result.Success)
                {
                    if (result.ValidationErrors != null)
                    {
                        return Results.ValidationProblem(result.ValidationErrors.Select(kvp => new KeyValuePair<string, string[]>(kvp.Key, kvp.Value)));
                    }
                    return Results.BadRequest(result.ErrorMessage);
                }

                // Only the JobStatus member of the result is returned, not the whole result
                // object.
                return Results.Ok(result.JobStatus);
            })
            .Produces<JobStatusUpdateRequest<TKey>>()
            .ProducesProblem(StatusCodes.Status400BadRequest)
            .ProducesValidationProblem();

        ApplyEditAuthorization(builder, options, JobStatusEndpoint.UpdateJobStatus);
    }

    private static void MapRunJob<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        // The job is identified by the route id while the caller's name is passed along for the
        // run.
        var builder = group.MapPost("RunJob/{id}", async (HttpContext context, [FromServices] IJobStatusLogic<TKey> logic, TKey id, CancellationToken cancellationToken) =>
            {
                var username = context.User?.Identity?.Name;
                var result = await logic.RunJobAsync(id, username, cancellationToken);

                if (!result.Success)
                {
                    // A failed run returns just the message text as 400, while success returns the
                    // full result object.
                    return Results.BadRequest(result.Message);
                }

                return Results.Ok(result);
            })
            .Produces<ViewModels.JobRunResultViewModel>()
            .ProducesProblem(StatusCodes.Status400BadRequest);

        ApplyEditAuthorization(builder, options, JobStatusEndpoint.RunJob);
    }

    private static void MapRunJobStatus<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        // Synchronous and without a cancellation token; the run is looked up by the Guid from the
        // route, and there is no not-found branch, so whatever the logic returns is sent with 200.
        var builder = group.MapGet("RunJobStatus/{guid}", ([FromServices] IJobStatusLogic<TKey> logic, Guid guid) =>
            {
                var result = logic.GetRunJobStatus(guid);
                return Results.Ok(result);
            })
            .Produces<ViewModels.RunJobTrackingStatusViewModel>();

        ApplyReadAuthorization(builder, options, JobStatusEndpoint.RunJobStatus);
    }

    private static void MapGetRunJobStatus<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        // Unlike RunJobStatus, this looks up run status by the job's TKey id and maps a null
        // result to 404.
        var builder = group.MapGet("GetRunJobStatus/{id}", async ([FromServices] IJobStatusLogic<TKey> logic, TKey id, CancellationToken cancellationToken) =>
            {
                var result = await logic.GetRunJobStatusByIdAsync(id, cancellationToken);
                return result != null ? Results.Ok(result) : Results.NotFound();
            })
            .Produces<ViewModels.RunJobStatusViewModel<TKey>>()
            .ProducesProblem(StatusCodes.Status404NotFound);

        ApplyReadAuthorization(builder, options, JobStatusEndpoint.GetRunJobStatus);
    }

    private static void MapStopJob<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        var builder = group.MapPost("StopJob", async ([FromServices] IJobStatusLogic<TKey> logic, [FromBody] ViewModels.StopJobRequestViewModel<TKey> request, CancellationToken cancellationToken) =>
            {
                // The result is returned with 200 whatever it contains, so the stop outcome has to
                // be read from the response body.
                var result = await logic.StopJobAsync(request, cancellationToken);
                return Results.Ok(result);
            })
            .Produces<ViewModels.StopJobResultViewModel>()
            .ProducesProblem(StatusCodes.Status400BadRequest);

        // Stopping a job changes state, so it uses the edit role instead of the read role.
        ApplyEditAuthorization(builder, options, JobStatusEndpoint.StopJob);
    }

    private static void MapGetAvailableJobs<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        // Synchronous and parameterless apart from the service; returns the job names the logic
        // reports.
        var builder = group.MapGet("GetAvailableJobs", ([FromServices] IJobStatusLogic<TKey> logic) =>
            {
                var result = logic.GetAvailableJobs();
                return Results.Ok(result);
            })
            .Produces<string[]>();

        ApplyReadAuthorization(builder, options, JobStatusEndpoint.GetAvailableJobs);
    }

    private static void MapJobHistoryRead<TKey>(
        RouteGroupBuilder group,
        JobStatusApiOptions options)
        where TKey : struct, IEquatable<TKey>
    {
        var builder = group.MapPost("JobHistoryRead", async ([FromServices] IJobStatusLogic<TKey> logic, [FromBody] Talrenia.AspNetCore.Mvc.WebApiDataSourceRequest request, CancellationToken cancellationToken) =>
            {
                // Unlike JobStatusRead, no username is passed to the history query.
                var result = await logic.GetJobHistoryGridDataAsync(request, cancellationToken);
                return Results.Ok(result);
            })
            .Produces<Kendo.Mvc.UI.DataSourceResult>();

        ApplyReadAuthorization(builder, options, JobStatusEndpoint.JobHistoryRead);
    }

    /// <summary>
    /// Applies read authorization to an endpoint.
    /// </summary>
    private static void ApplyReadAuthorization(
        RouteHandlerBuilder builder,
        JobStatusApiOptions options,
        JobStatusEndpoint endpoint)
    {
        // Read endpoints are checked against ReadRole, used only when no delegate or policy is
        // configured.
        ApplyAuthorization(builder, options, options.ReadRole, endpoint);
    }

    /// <summary>
    /// Applies edit authorization to an endpoint.
    /// </summary>
    private static void ApplyEditAuthorization(
        RouteHandlerBuilder builder,
        JobStatusApiOptions options,
        JobStatusEndpoint endpoint)
    {
        // Edit endpoints are checked against EditRole, with the same fallback rules as read
        // endpoints.
        ApplyAuthorization(builder, options, options.EditRole, endpoint);
    }

    /// <summary>
    /// Applies authorization to an endpoint based on options.
    /// </summary>
    private static void ApplyAuthorization(
        RouteHandlerBuilder builder,
        JobStatusApiOptions options,
        string roleRequired,
        JobStatusEndpoint endpoint)
    {
        // Check for per-endpoint anonymous access
        var allowAnonymous = options.AllowAnonymous || options.AnonymousEndpoints.Contains(endpoint);

        // Anonymous access short-circuits everything below, so a global AllowAnonymous or a listed
        // endpoint ignores the delegate, policy and role settings.
        if (allowAnonymous)
        {
            builder.AllowAnonymous();
            return;
        }

        // Precedence is delegate, then named policy, then role, then any authenticated user; for
        // example, with AuthorizationPolicy "X" and ReadRole "Admin" both set, only policy "X" is
        // required.
        if (options.AuthorizationDelegate != null)
        {
            // Use custom authorization delegate
            builder.AddEndpointFilter(async (context, next) =>
            {
                var httpContext = context.HttpContext;
                // The delegate runs per request inside an endpoint filter, after routing and
                // parameter binding, and receives the raw HttpContext to decide access.
                var authorized = await options.AuthorizationDelegate.Invoke(httpContext);
                if (!authorized)
                {
                    // A false answer returns a forbid result, so the handler and its logic call
                    // are never reached.
                    return Results.Forbid();
                }
                // An approved request continues down the filter pipeline to the endpoint handler.
                return await next(context);
            });
        }
        else if (!string.IsNullOrEmpty(options.AuthorizationPolicy))
        {
            // Use existing policy
            builder.RequireAuthorization(options.AuthorizationPolicy);
        }
        else if (!string.IsNullOrEmpty(roleRequired))
        {
            // Use role-based authorization
            builder.RequireAuthorization(policy => policy.RequireRole(roleRequired));
        }
        else
        {
            // Default: require any authenticated user
            builder.RequireAuthorization();
        }
    }
}
