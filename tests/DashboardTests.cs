/*
 * Starts the real agent process through StandIns.StartAgent on a free port, with a dashboard
 * password, a hub URL on port 1 and Kopia auto-start off, then calls its local HTTP dashboard.
 * Each test gets its own process and working folder, and Dispose stops the process. Calls under
 * api/local need the password in the X-Dashboard-Password header. Any other path serves the
 * dashboard page.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace KopiaCentral.Tests;

/// <summary>The local dashboard of the started agent (the real Program).</summary>
public sealed class DashboardTests : IDisposable
{
    private readonly Process _agent;
    private readonly string _folder;
    private readonly HttpClient _http = new();

    public DashboardTests()
    {
        // The keys use the double-underscore form that .NET configuration maps to section
        // separators, so "Agent__HubUrl" sets Agent:HubUrl.
        var port = StandIns.FreePort();
        (_agent, _folder) = StandIns.StartAgent(new()
        {
            ["LocalDashboard__Password"] = "segreta",
            ["Agent__HubUrl"] = "http://127.0.0.1:1",
            ["Kopia__AutoStartServer"] = "false",
        }, port);
        _http.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
    }

    public void Dispose()
    {
        _http.Dispose();
        StandIns.Stop(_agent);
    }

    private HttpRequestMessage Request(HttpMethod method, string path, string? password = "segreta", object? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        // A null password sends no header at all, for the missing-header case; the default is the
        // password the agent was started with.
        if (password is not null) request.Headers.Add("X-Dashboard-Password", password);
        if (body is not null) request.Content = JsonContent.Create(body);
        return request;
    }

    [Fact]
    public async Task OverviewNeedsThePasswordAndThePageIsServed()
    {
        using var refused = await _http.SendAsync(Request(HttpMethod.Get, "api/local/overview", password: null));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        using var wrong = await _http.SendAsync(Request(HttpMethod.Get, "api/local/overview", password: "altra"));
        Assert.Equal(HttpStatusCode.Unauthorized, wrong.StatusCode);

        using var ok = await _http.SendAsync(Request(HttpMethod.Get, "api/local/overview"));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        var overview = await ok.Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(Environment.MachineName, (string?)overview!["machineName"]);
        // The agent starts from a new folder and has never enrolled with a hub, so hubEnrolled is
        // false.
        Assert.False((bool)overview["hubEnrolled"]!);

        // Both the root and an arbitrary unknown path return the page, whose text includes the
        // header name.
        var page = await _http.GetStringAsync("");
        Assert.Contains("X-Dashboard-Password", page);
        Assert.Contains("X-Dashboard-Password", await _http.GetStringAsync("qualsiasi/percorso"));
    }

    [Fact]
    public async Task CommandRunThroughTheDashboardReachesTheExecutor()
    {
        var folder = StandIns.NewTempDir();
        Directory.CreateDirectory(Path.Combine(folder, "trovami"));

        // The endpoint takes a command type and payload, as a hub command would carry, and answers
        // with ok and message.
        using var response = await _http.SendAsync(Request(HttpMethod.Post, "api/local/commands",
            body: new { type = "filesystem-browse", payload = new { path = folder } }));
        var result = await response.Content.ReadFromJsonAsync<JsonObject>();
        Assert.True((bool)result!["ok"]!, (string?)result["message"]);
        Assert.Contains("trovami", (string?)result["message"]);
    }

    [Fact]
    public async Task FailuresUnderApiLocalBecomeJson500()
    {
        // An unreadable agent state makes the overview throw.
        File.WriteAllText(Path.Combine(_folder, "state", "agent-state.json"), "{ rotto");

        using var response = await _http.SendAsync(Request(HttpMethod.Get, "api/local/overview"));
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var error = await response.Content.ReadFromJsonAsync<JsonObject>();
        // The error body gives the request path with its leading slash, plus a non-empty error
        // type.
        Assert.Equal("/api/local/overview", (string?)error!["path"]);
        Assert.False(string.IsNullOrEmpty((string?)error["type"]));

        // Paths outside /api/local keep the page.
        Assert.Contains("<html", await _http.GetStringAsync("index.html"));
    }
}
