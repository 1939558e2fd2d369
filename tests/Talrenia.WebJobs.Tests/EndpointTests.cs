/*
 * Integration tests that boot the example app through WebApplicationFactory against the test
 * database and drive the job status HTTP API. They cover grid reads with filters, sorting and
 * paging, row lookup and update, starting, polling and stopping runs, and how the API options
 * shape routes and authorization. Most tests use the anonymous client. The rest build a client
 * through With, which layers a header-driven test sign-in and new API options over the app's own
 * registration. xUnit builds a new instance, and so a new factory, for each test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Talrenia.WebJobs.Data;
using Talrenia.WebJobs.Extensions;
using Talrenia.WebJobs.Helpers;
using Xunit;

namespace Talrenia.WebJobs.Tests;

/// <summary>Signs in a caller whose X-Roles header lists its roles; without it, nobody.</summary>
public class TestAuthHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    /// <summary>
    /// Without the header no identity is produced, which the default-role test expects to surface
    /// as 401. A signed-in caller who lacks the role gets 403 instead.
    /// </summary>
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!Request.Headers.TryGetValue("X-Roles", out var roles))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }
        // The header is split on commas, with empty parts dropped and nothing trimmed. "Job Status
        // View" gives one role of that name, while "A, B" would give "A" and " B".
        var claims = roles.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => new Claim(ClaimTypes.Role, r)).Append(new Claim(ClaimTypes.Name, "tester"));
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, "Test")), "Test")));
    }
}

public class CountingLogic(IWebJobDbContext<int> db, IServiceScopeFactory scopes, ILogger<BaseJobStatusLogic<int>> logger)
    : BaseJobStatusLogic<int>(db, scopes, logger)
{
    /// <summary>
    /// The counter is static, so it is shared by every instance and test. The custom-logic test
    /// resets it before the request it counts.
    /// </summary>
    public static int Calls;
    /// <summary>
    /// Returns a fixed single name so that a response shows which logic class served it.
    /// </summary>
    public override string[] GetAvailableJobs()
    {
        Calls++;
        return ["counted"];
    }
}

/// <summary>The example app, through its own Program, on the test database.</summary>
public sealed class EndpointTests : IDisposable
{
    private readonly WebApplicationFactory<Program> factory;
    private readonly HttpClient client;

    public EndpointTests()
    {
        _ = TestDb.Services();
        // This setting supplies the ConnectionStrings:WebJobs value that Program reads when it
        // registers the context, which points the app at the test database.
        factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:WebJobs", TestDb.ConnectionString));
        client = factory.CreateClient();
    }

    public void Dispose() => factory.Dispose();

    /// <summary>
    /// Each call derives a new host from the base factory. ConfigureTestServices runs after
    /// Program's registrations, and these tests rely on the later AddJobStatusApi options taking
    /// effect in place of Program's anonymous access.
    /// </summary>
    private static HttpClient With(WebApplicationFactory<Program> app, Action<JobStatusApiOptions> configure, Action<IServiceCollection>? more = null) =>
        app.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
        {
            // Makes "Test" the default scheme, so TestAuthHandler authenticates every request.
            s.AddAuthentication("Test").AddScheme<AuthenticationSchemeOptions, TestAuthHandler>("Test", null);
            s.AddJobStatusApi<int>(configure);
            more?.Invoke(s);
        })).CreateClient();

    private static HttpRequestMessage Get(string url, string? roles = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (roles != null)
        {
            request.Headers.Add("X-Roles", roles);
        }
        return request;
    }

    /// <summary>
    /// Finds a job's id with an eq filter on JobName through the grid read. Indexing the empty
    /// array throws when no row matches. Names in the JSON arrive camel-cased.
    /// </summary>
    private async Task<int> Id(string jobName)
    {
        var grid = await (await client.PostAsJsonAsync("api/JobStatus/JobStatusRead",
            new { filters = new[] { new { member = "JobName", @operator = "eq", value = jobName } } })).Content.ReadFromJsonAsync<JsonElement>();
        return grid.GetProperty("data")[0].GetProperty("idJobStatus").GetInt32();
    }

    private async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // Checking the status first makes a failed call report its status instead of a JSON parse
        // error.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task JobStatusReadListsTheExampleJobsFilteredSortedAndPaged()
    {
        // An empty body sets no filters, sorts or page size, so every row comes back. The test
        // expects displayName to carry the JobSettings value.
        var all = await Json(await client.PostAsJsonAsync("api/JobStatus/JobStatusRead", new { }));
        Assert.Contains(all.GetProperty("data").EnumerateArray(), r => r.GetProperty("displayName").GetString() == "Quick job");

        // The contains filter lower-cases both sides, so "ailingJ" matches only FailingJob among
        // the example jobs, and the page of two holds just that row.
        var page = await Json(await client.PostAsJsonAsync("api/JobStatus/JobStatusRead", new
        {
            page = 1, pageSize = 2,
            sorts = new[] { new { member = "JobName", sortDirection = "Descending" } },
            filters = new[] { new { member = "JobName", @operator = "contains", value = "ailingJ" } }
        }));
        Assert.Equal(["FailingJob"], page.GetProperty("data").EnumerateArray().Select(r => r.GetProperty("jobName").GetString()));
    }

    [Fact]
    public async Task GetJobStatusFindsARowAndNotAnUnknownId()
    {
        var row = await Json(await client.GetAsync($"api/JobStatus/GetJobStatus/{await Id("QuickJob")}"));
        Assert.Equal("QuickJob", row.GetProperty("jobName").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/JobStatus/GetJobStatus/999999")).StatusCode);
    }

    [Fact]
    public async Task UpdateJobStatusSchedulesAndRejectsABadInterval()
    {
        int id = await Id("QuickJob");
        // A start one day ahead on a one-minute interval must yield a non-null next run, returned
        // as a JSON string.
        var saved = await Json(await client.PostAsJsonAsync("api/JobStatus/UpdateJobStatus",
            new { idJobStatus = id, jobName = "QuickJob", active = true, interval = "Minute", frequency = 1, startDateTime = DateTime.Now.AddDays(1) }));
        Assert.Equal(JsonValueKind.String, saved.GetProperty("nextScheduledRun").ValueKind);

        // Fortnight is not an accepted interval, so the update is refused with 400.
        var bad = await client.PostAsJsonAsync("api/JobStatus/UpdateJobStatus", new { idJobStatus = id, jobName = "QuickJob", interval = "Fortnight", frequency = 1, startDateTime = DateTime.Now });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
    }

    [Fact]
    public async Task RunJobIsPolledByTrackingIdAndShowsInGetRunJobStatusAndHistory()
    {
        int id = await Id("QuickJob");
        // RunJob answers with a tracking id before the job ends. The test waits until that
        // tracking status reads DONE before checking the recorded outcome.
        var started = await Json(await client.PostAsync($"api/JobStatus/RunJob/{id}", null));
        string url = "api/JobStatus/RunJobStatus/" + started.GetProperty("trackingId").GetString();
        await TestDb.Until(async () => (await Json(await client.GetAsync(url))).GetProperty("status").GetString() == "DONE");

        var status = await Json(await client.GetAsync($"api/JobStatus/GetRunJobStatus/{id}"));
        Assert.Equal("Success", status.GetProperty("lastRunStatus").GetString());
        var history = await Json(await client.PostAsJsonAsync("api/JobStatus/JobHistoryRead",
            new { filters = new[] { new { member = "JobStatusID", @operator = "eq", value = id } } }));
        // The test expects the first history row for the job to be the run that GetRunJobStatus
        // reports as the last one.
        Assert.Equal(status.GetProperty("lastJobRunId").GetInt32(), history.GetProperty("data")[0].GetProperty("idJobRun").GetInt32());
    }

    [Fact]
    public async Task StopJobStopsTheLongJob()
    {
        int id = await Id("LongJob");
        await Json(await client.PostAsync($"api/JobStatus/RunJob/{id}", null));
        // Stopping is attempted only after the API reports the job running. LongJob's
        // thirty-second delay leaves time for that.
        await TestDb.Until(async () => (await Json(await client.GetAsync($"api/JobStatus/GetRunJobStatus/{id}"))).GetProperty("isRunning").GetBoolean());

        var stopped = await Json(await client.PostAsJsonAsync("api/JobStatus/StopJob", new { jobStatusId = id }));
        Assert.Equal("Cancelled", stopped.GetProperty("result").GetString());
        // JobHelper records a stopped run as Cancelled even though LongJob returns a failure
        // result, and this wait checks for that status.
        await TestDb.Until(async () => (await Json(await client.GetAsync($"api/JobStatus/GetRunJobStatus/{id}"))).GetProperty("lastRunStatus").GetString() == "Cancelled");
    }

    [Fact]
    public async Task GetAvailableJobsListsTheJobClasses()
    {
        var jobs = await Json(await client.GetAsync("api/JobStatus/GetAvailableJobs"));
        Assert.Contains("LongJob", jobs.EnumerateArray().Select(j => j.GetString()));
    }

    [Fact]
    public async Task RoutePrefixDisabledEndpointsAndConfigureEndpointsShapeTheRoutes()
    {
        // One client exercises three options at once. The prefix moves every route under jobs, a
        // disabled endpoint is not mapped, and ConfigureEndpoints adds a filter that stamps a
        // header on each response.
        var app = With(factory, o =>
        {
            o.AllowAnonymous = true;
            o.RoutePrefix = "/jobs/";
            o.DisabledEndpoints.Add(JobStatusEndpoint.JobHistoryRead);
            o.ConfigureEndpoints = (group, _) => group.AddEndpointFilter(async (c, next) =>
            {
                c.HttpContext.Response.Headers["X-Configured"] = "yes";
                return await next(c);
            });
        });

        var response = await app.GetAsync("jobs/GetAvailableJobs");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("yes", response.Headers.GetValues("X-Configured").Single());
        Assert.Equal(HttpStatusCode.NotFound, (await app.PostAsJsonAsync("jobs/JobHistoryRead", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.GetAsync("api/JobStatus/GetAvailableJobs")).StatusCode);
    }

    [Fact]
    public async Task DefaultRolesGuardReadAndEditEndpoints()
    {
        // An empty configuration leaves the default roles in force: Job Status View for reads and
        // Job Status Edit for changes such as StopJob.
        var app = With(factory, o => { });

        Assert.Equal(HttpStatusCode.Unauthorized, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs"))).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs", "Other"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs", "Job Status View"))).StatusCode);
        var stop = new HttpRequestMessage(HttpMethod.Post, "api/JobStatus/StopJob") { Content = JsonContent.Create(new { jobName = "LongJob" }) };
        stop.Headers.Add("X-Roles", "Job Status View");
        Assert.Equal(HttpStatusCode.Forbidden, (await app.SendAsync(stop)).StatusCode);
        stop = new HttpRequestMessage(HttpMethod.Post, "api/JobStatus/StopJob") { Content = JsonContent.Create(new { jobName = "LongJob" }) };
        stop.Headers.Add("X-Roles", "Job Status Edit");
        Assert.Equal(HttpStatusCode.OK, (await app.SendAsync(stop)).StatusCode);
    }

    [Fact]
    public async Task AnonymousEndpointsOpenOnlyTheListedOnes()
    {
        // Only the listed endpoint drops its sign-in requirement, so GetJobStatus still answers
        // 401 to an anonymous caller.
        var app = With(factory, o => o.AnonymousEndpoints.Add(JobStatusEndpoint.GetAvailableJobs));

        Assert.Equal(HttpStatusCode.OK, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.SendAsync(Get("api/JobStatus/GetJobStatus/1"))).StatusCode);
    }

    [Fact]
    public async Task AuthorizationPolicyReplacesTheRoles()
    {
        // The named policy, registered in the extra services, replaces the default roles: the view
        // role is now refused and Operator is accepted.
        var app = With(factory, o => o.AuthorizationPolicy = "Ops",
            s => s.AddAuthorization(a => a.AddPolicy("Ops", p => p.RequireRole("Operator"))));

        Assert.Equal(HttpStatusCode.Forbidden, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs", "Job Status View"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs", "Operator"))).StatusCode);
    }

    [Fact]
    public async Task AuthorizationDelegateAloneDecides()
    {
        // The delegate decides alone. A view-role caller without the allow query is refused, while
        // an anonymous caller with it is let in.
        var app = With(factory, o => o.AuthorizationDelegate = c => Task.FromResult(c.Request.Query.ContainsKey("allow")));

        Assert.Equal(HttpStatusCode.Forbidden, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs", "Job Status View"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await app.SendAsync(Get("api/JobStatus/GetAvailableJobs?allow=1"))).StatusCode);
    }

    [Fact]
    public async Task ACustomLogicClassIsTheOneCalled()
    {
        // The two-type overload swaps in CountingLogic. Resetting Calls just before the request
        // leaves only that request in the count, which must be exactly one.
        var app = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddJobStatusApi<int, CountingLogic>(o => o.AllowAnonymous = true))).CreateClient();
        CountingLogic.Calls = 0;

        var jobs = await Json(await app.GetAsync("api/JobStatus/GetAvailableJobs"));
        Assert.Equal("counted", jobs[0].GetString());
        Assert.Equal(1, CountingLogic.Calls);
    }
}
