/*
 * Wraps the hub's REST API for the agent. Each call resolves its URL against the hub address read
 * at that moment, sends web-default JSON and deserializes the reply. Agent-scoped calls go through
 * SendAsync, which adds the bearer key and turns any non-success status into HubAuthException
 * (401/403) or HubHttpException. Enrolment has no key yet, so it posts directly and runs the same
 * status check. Each method disposes the response it receives through using.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using KopiaCentral.Contracts;

namespace KopiaCentral.Agent;

/// <summary>
/// REST client of the central hub. The base URL is read on every call from
/// <see cref="HubConnectionSettings.EffectiveHubUrl"/>, because a migration changes it at run time.
/// Agent calls carry the API key as a bearer token; JSON is camelCase.
/// Paths: POST api/agents/enroll; under api/agents/{agentId}/: GET settings, POST heartbeat,
/// GET commands, POST commands/{commandId}/result, POST commands/{commandId}/progress,
/// GET updates/{kind}.
/// </summary>
public sealed class HubApiClient(HttpClient http, HubConnectionSettings connection)
{
    /// <summary>
    /// Web defaults also read property names case-insensitively and accept numbers written as
    /// strings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<EnrollResponse> EnrollAsync(EnrollRequest request, CancellationToken ct)
    {
        // No Authorization header here: the enrolment token travels inside the request body.
        using var response = await http.PostAsJsonAsync(Url("api/agents/enroll"), request, JsonOptions, ct);
        await EnsureSuccessAsync(response, ct);
        return (await response.Content.ReadFromJsonAsync<EnrollResponse>(JsonOptions, ct))!;
    }

    public async Task<HubAgentSettings> PullAgentSettingsAsync(Guid agentId, string apiKey, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, agentId, apiKey, "settings", null, ct);
        return (await response.Content.ReadFromJsonAsync<HubAgentSettings>(JsonOptions, ct))!;
    }

    public async Task<HeartbeatResponse> SendHeartbeatAsync(Guid agentId, string apiKey, HeartbeatRequest heartbeat, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Post, agentId, apiKey, "heartbeat", heartbeat, ct);
        return (await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, ct))!;
    }

    public async Task<HeartbeatResponse> PullPendingCommandsAsync(Guid agentId, string apiKey, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, agentId, apiKey, "commands", null, ct);
        return (await response.Content.ReadFromJsonAsync<HeartbeatResponse>(JsonOptions, ct))!;
    }

    public async Task ReportCommandResultAsync(Guid agentId, string apiKey, Guid commandId, CommandResultRequest result, CancellationToken ct)
    {
        // Only the status check in SendAsync matters; the body is never read and the response is
        // disposed at once.
        using var _ = await SendAsync(HttpMethod.Post, agentId, apiKey, $"commands/{commandId}/result", result, ct);
    }

    public async Task ReportCommandProgressAsync(Guid agentId, string apiKey, Guid commandId, CommandProgressRequest progress, CancellationToken ct)
    {
        using var _ = await SendAsync(HttpMethod.Post, agentId, apiKey, $"commands/{commandId}/progress", progress, ct);
    }

    /// <summary>Downloads the "agent" or "kopia" update package to <paramref name="destinationPath"/>.</summary>
    public async Task DownloadUpdatePackageAsync(Guid agentId, string apiKey, string kind, string destinationPath, CancellationToken ct)
    {
        using var response = await SendAsync(HttpMethod.Get, agentId, apiKey, "updates/" + Uri.EscapeDataString(kind), null, ct);
        // SendAsync returned after the headers, so the package is streamed straight into the file
        // rather than buffered. File.Create overwrites an existing file.
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(destinationPath);
        await source.CopyToAsync(target, ct);
    }

    /// <summary>True when the hub accepts the credentials, false when it refuses them.</summary>
    public async Task<bool> TryAuthenticateAsync(Guid agentId, string apiKey, CancellationToken ct)
    {
        try
        {
            // Only HubAuthException becomes false; other failures such as HubHttpException,
            // network errors or cancellation reach the caller.
            await PullAgentSettingsAsync(agentId, apiKey, ct);
            return true;
        }
        catch (HubAuthException)
        {
            return false;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, Guid agentId, string apiKey, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, Url($"api/agents/{agentId}/{path}"));
        // The key is set on each request, not on the shared HttpClient, so calls with different
        // agent credentials do not mix.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (body is not null)
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        // ResponseHeadersRead returns once the headers arrive; the content stays open until the
        // response is disposed.
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        try
        {
            await EnsureSuccessAsync(response, ct);
        }
        catch
        {
            // The caller never receives a failed response, so it is disposed here before the
            // exception continues.
            response.Dispose();
            throw;
        }
        return response;
    }

    private Uri Url(string path)
    {
        var hub = connection.EffectiveHubUrl;
        // Fails before any network traffic when neither the override nor Agent:HubUrl gives an
        // address.
        if (string.IsNullOrWhiteSpace(hub))
            throw new InvalidOperationException("URL Hub non configurato (Agent:HubUrl).");
        return new Uri(new Uri(hub.TrimEnd('/') + "/"), path);
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
            return;
        var body = await response.Content.ReadAsStringAsync(ct);
        // For example "Hub /api/agents/<id>/settings: HTTP 500 <body>". Trim removes the trailing
        // space when the body is empty.
        var message = $"Hub {response.RequestMessage?.RequestUri?.AbsolutePath}: HTTP {(int)response.StatusCode} {body}".Trim();
        // Both 401 and 403 count as refused credentials, which TryAuthenticateAsync reports as
        // false.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new HubAuthException(message);
        throw new HubHttpException(response.StatusCode, message);
    }
}

/// <summary>Per-agent settings kept by the hub.</summary>
public sealed class HubAgentSettings
{
    /// <summary>
    /// Stays true when the hub's reply omits the field.
    /// </summary>
    public bool KopiaManagementEnabled { get; set; } = true;

    /// <summary>When set, the agent moves to this hub and enrols there with <see cref="EnrollmentToken"/>.</summary>
    public string? MigrateToUrl { get; set; }

    public string? EnrollmentToken { get; set; }
}

/// <summary>The hub refused the agent's credentials (401/403).</summary>
public sealed class HubAuthException(string message) : Exception(message);

public sealed class HubHttpException(HttpStatusCode statusCode, string message) : Exception(message)
{
    /// <summary>
    /// Lets callers branch on the status of a non-auth failure.
    /// </summary>
    public HttpStatusCode StatusCode { get; } = statusCode;
}
