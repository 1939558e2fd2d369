namespace Talrenia.WebJobs.Extensions;

/// <summary>
/// Configuration options for the Job Status API endpoints.
/// </summary>
public class JobStatusApiOptions
{
    /// <summary>
    /// Route prefix for the API (e.g., "api/JobStatus").
    /// </summary>
    public string RoutePrefix { get; set; } = "api/JobStatus";

    /// <summary>
    /// Authorization policy name for read endpoints (e.g., "Job Status View").
    /// </summary>
    public string? ReadRole { get; set; } = "Job Status View";

    /// <summary>
    /// Authorization policy name for edit endpoints (e.g., "Job Status Edit").
    /// </summary>
    public string? EditRole { get; set; } = "Job Status Edit";

    /// <summary>
    /// Optional custom authorization policy that can be applied to all endpoints.
    /// </summary>
    public string? AuthorizationPolicy { get; set; }

    /// <summary>
    /// Optional authorization callback for custom authorization logic.
    /// </summary>
    public Func<HttpContext, Task<bool>>? AuthorizationDelegate { get; set; }

    /// <summary>
    /// Specific endpoints that should allow anonymous access (override authorization).
    /// </summary>
    public HashSet<JobStatusEndpoint> AnonymousEndpoints { get; set; } = new();

    /// <summary>
    /// Whether to allow anonymous access to all endpoints.
    /// Default: false.
    /// </summary>
    public bool AllowAnonymous { get; set; } = false;

    /// <summary>
    /// Specific endpoints that should NOT be mapped (disable endpoints).
    /// </summary>
    public HashSet<JobStatusEndpoint> DisabledEndpoints { get; set; } = new();

    /// <summary>
    /// Optional callback to customize endpoint registration.
    /// </summary>
    public Action<Microsoft.AspNetCore.Routing.RouteGroupBuilder, JobStatusApiOptions>? ConfigureEndpoints { get; set; }
}
