using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace KopiaCentral.KopiaClient;

/// <summary>
/// Agent-side client for the Kopia server. It talks to two APIs. The control API uses control
/// credentials and needs no CSRF token. The UI API uses UI credentials plus a CSRF token scraped
/// from the root HTML page. Port discovery and credential fallback rewrite BaseUrl, UiUsername and
/// UiPassword on the options instance at runtime.
/// </summary>
public sealed class KopiaApiClient
{
    private readonly HttpClient _http;
    private readonly KopiaServerOptions _options;
    private readonly ILogger<KopiaApiClient> _logger;
    private string? _csrfToken;
    /// <summary>
    /// Serializes CSRF fetches so parallel callers share one fetch instead of each rotating the
    /// token.
    /// </summary>
    private readonly SemaphoreSlim _csrfGate = new(1, 1);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Captures the token from a meta tag, accepting either quote style and an optional
    /// self-closing slash.
    /// </summary>
    private static readonly Regex CsrfMeta = new(
        @"<meta\s+name=[""']kopia-csrf-token[""']\s+content=[""']([^""']+)[""']\s*/?>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public KopiaApiClient(HttpClient http, IOptions<KopiaServerOptions> options, ILogger<KopiaApiClient> logger)
    {
        _http = http;
        // The Value instance is kept and later mutated by discovery and credential fallback, so
        // every method reads the updated values.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Tries the current endpoint first. A reachable but disconnected server triggers a search for
    /// a connected one. A transport or InvalidOperationException (auth failures included) triggers
    /// a search for any answering server.
    /// </summary>
    public async Task<KopiaRepoStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var status = await GetStatusOnceAsync(ct);

            // If we find a healthy Kopia with a connected repository elsewhere, use that
            // instead of a stale port that only answers the control API.
            if (status is { Connected: false })
            {
                // The current port is probed too here, so if its repository becomes connected in
                // the meantime it is simply re-applied.
                if (await TryRediscoverPortAsync(ct, requireConnected: true))
                {
                    _logger.LogInformation(
                        "Kopia: trovato server con repository connesso su {Base}",
                        EffectiveBaseUrl);
                    status = await GetStatusOnceAsync(ct);
                }
            }

            return status;
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            // Only one retry after discovery. If that second attempt fails, its exception
            // propagates without the hint.
            if (await TryRediscoverPortAsync(ct, requireConnected: false))
            {
                _logger.LogInformation("Kopia BaseUrl aggiornato dopo discovery: {Base}", EffectiveBaseUrl);
                return await GetStatusOnceAsync(ct);
            }

            string hint = _options.FixedPortMode
                ? KopiaFixedPortHelper.DescribeFixedPort(_options)
                : KopiaLocalDiscovery.DescribeDiscovery(_options.BaseUrl);

            throw new InvalidOperationException($"{ex.Message} — {hint}", ex);
        }
    }

    /// <summary>Re-scan listening ports and point Kopia API calls at the server that answers.</summary>
    public Task<bool> DiscoverEndpointAsync(CancellationToken ct = default) =>
        TryRediscoverPortAsync(ct, requireConnected: false);

    /// <summary>
    /// Trimmed so GetBaseUri appends exactly one slash.
    /// </summary>
    public string EffectiveBaseUrl => (_options.BaseUrl ?? "http://127.0.0.1:51515").TrimEnd('/');

    /// <summary>Drop the cached CSRF token so it is fetched again on the next UI call.</summary>
    public void ApplyRuntimeSettings() => _csrfToken = null;

    private async Task<HttpResponseMessage> SendUiAsync(
        HttpMethod method,
        string path,
        Func<HttpContent>? content,
        CancellationToken ct)
    {
        // Retries at most once, and only on 401/403 whose body mentions csrf. Any other 401/403 is
        // returned to the caller unchanged.
        var token = await EnsureCsrfTokenAsync(ct);
        var response = await SendUiOnceAsync(method, path, content, token, ct);

        if (response.StatusCode is not (System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden))
            return response;

        var body = await response.Content.ReadAsStringAsync(ct);
        if (!body.Contains("csrf", StringComparison.OrdinalIgnoreCase))
            return response;

        // The rejected response is disposed here because the caller only receives the retry's
        // response.
        response.Dispose();
        _logger.LogInformation("Token CSRF Kopia rifiutato su {Path}: lo rileggo e riprovo.", path);
        // The old token is passed as stale, so a concurrent caller's already refreshed token is
        // reused instead of fetched again.
        var freshToken = await FetchCsrfTokenAsync(token, ct);
        return await SendUiOnceAsync(method, path, content, freshToken, ct);
    }

    private async Task<HttpResponseMessage> SendUiOnceAsync(
        HttpMethod method,
        string path,
        Func<HttpContent>? content,
        string? csrfToken,
        CancellationToken ct)
    {
        // Disposing the request also disposes its content. That is why content comes from a
        // factory: the retry needs a fresh instance.
        using var req = CreateUiRequest(method, path, csrfToken);
        if (content is not null)
            req.Content = content();
        return await _http.SendAsync(req, ct);
    }

    /// <summary>
    /// The trailing slash matters. Without it, new Uri(base, relative) would replace the last path
    /// segment instead of appending.
    /// </summary>
    private Uri GetBaseUri() => new($"{EffectiveBaseUrl}/");

    /// <summary>
    /// Control API first. If it gives no status, the UI API is tried, then any other known
    /// credential pair on 401/403.
    /// </summary>
    private async Task<KopiaRepoStatus?> GetStatusOnceAsync(CancellationToken ct)
    {
        var control = await TryGetControlStatusAsync(ct);
        if (control is not null)
            return control;

        using var uiResp = await SendUiAsync(HttpMethod.Get, "/api/v1/repo/status", null, ct);
        if (uiResp.IsSuccessStatusCode)
            return await uiResp.Content.ReadFromJsonAsync<KopiaRepoStatus>(JsonOptions, ct);

        if (uiResp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            foreach (var (user, pass) in GetUiCredentialCandidates())
            {
                // The configured pair was just rejected by SendUiAsync, so it is not retried.
                if (string.Equals(user, _options.UiUsername, StringComparison.Ordinal) &&
                    string.Equals(pass, _options.UiPassword, StringComparison.Ordinal))
                    continue;

                // Cleared so the next UI call fetches a token under whichever credentials end up
                // stored.
                _csrfToken = null;
                using var retryReq = CreateUiRequestWithCredentials(HttpMethod.Get, "/api/v1/repo/status", user, pass);
                using var retryResp = await _http.SendAsync(retryReq, ct);
                if (retryResp.IsSuccessStatusCode)
                {
                    // The working pair is kept so later UI requests authenticate with it.
                    _options.UiUsername = user;
                    _options.UiPassword = pass;
                    return await retryResp.Content.ReadFromJsonAsync<KopiaRepoStatus>(JsonOptions, ct);
                }
            }

            throw new InvalidOperationException(
                $"Kopia risponde su {EffectiveBaseUrl} ma autenticazione fallita ({(int)uiResp.StatusCode}). " +
                $"Utente configurato: '{_options.UiUsername}'. " +
                "L'agent riavvierà Kopia con kopia/valvivan se AutoStartServer=true. " +
                "Verifica Kopia:UiUsername e Kopia:UiPassword in appsettings.json.");
        }

        var uiBody = await uiResp.Content.ReadAsStringAsync(ct);
        _logger.LogWarning("Kopia status failed: {Status} {Body}", uiResp.StatusCode, uiBody);
        throw new InvalidOperationException(
            $"Kopia status su {EffectiveBaseUrl} fallito: HTTP {(int)uiResp.StatusCode} {uiResp.ReasonPhrase}. {Truncate(uiBody, 300)}");
    }

    /// <summary>
    /// Returns null on any non-success status; only 401/403 is logged, at debug level. Transport
    /// exceptions propagate to the caller.
    /// </summary>
    private async Task<KopiaRepoStatus?> TryGetControlStatusAsync(CancellationToken ct, Uri? baseUri = null)
    {
        using var req = CreateControlRequest(HttpMethod.Get, "/api/v1/control/status", baseUri);
        using var resp = await _http.SendAsync(req, ct);

        if (resp.IsSuccessStatusCode)
            return await resp.Content.ReadFromJsonAsync<KopiaRepoStatus>(JsonOptions, ct);

        if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            _logger.LogDebug(
                "Control API Kopia non autenticata su {Base}: HTTP {Status}",
                baseUri ?? GetBaseUri(),
                (int)resp.StatusCode);
        }

        return null;
    }

    /// <summary>
    /// Returns false without probing in fixed-port mode or when auto-discovery is off. With
    /// requireConnected, only a server with a connected repository is accepted. Otherwise the first
    /// server that answers at all is the fallback.
    /// </summary>
    private async Task<bool> TryRediscoverPortAsync(CancellationToken ct, bool requireConnected)
    {
        if (_options.FixedPortMode || !_options.AutoDiscoverPort)
            return false;

        var current = GetBaseUri();
        var host = current.Host;
        var configuredPort = current.Port;

        // The configured scheme is tried first on each port.
        var schemes = current.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)
            ? new[] { "http", "https" }
            : new[] { "https", "http" };

        Uri? fallback = null;

        foreach (var port in KopiaLocalDiscovery.FindListeningPorts())
        {
            // When any answer will do, the configured port is skipped, since it is the one that
            // just failed.
            if (!requireConnected && configuredPort == port)
                continue;

            foreach (var scheme in schemes)
            {
                // The probe catches every exception, cancellation included, so cancellation has to
                // be checked here to stop the scan.
                ct.ThrowIfCancellationRequested();

                var candidate = new Uri($"{scheme}://{host}:{port}/");
                var probe = await TryProbePortAsync(candidate, ct);
                if (probe is null)
                    continue;

                if (probe.Value.Ok)
                {
                    ApplyDiscoveredBaseUrl(candidate);
                    return true;
                }

                // Keeps the first server that answered with a status but no connected repository.
                fallback ??= candidate;
            }
        }

        if (!requireConnected && fallback is not null)
        {
            ApplyDiscoveredBaseUrl(fallback);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns null when nothing on the candidate yields a status. Otherwise it returns (Connected,
    /// status). A UI credential pair that works is written into the options.
    /// </summary>
    private async Task<(bool Ok, KopiaRepoStatus? Status)?> TryProbePortAsync(Uri candidate, CancellationToken ct)
    {
        try
        {
            using var ctrlReq = CreateControlRequest(HttpMethod.Get, "/api/v1/control/status", candidate);
            using var ctrlResp = await _http.SendAsync(ctrlReq, ct);
            if (ctrlResp.IsSuccessStatusCode)
            {
                var status = await ctrlResp.Content.ReadFromJsonAsync<KopiaRepoStatus>(JsonOptions, ct);
                if (status is not null)
                    return (status.Connected, status);
            }

            // Fall back to the UI API when the control API gives no status
            foreach (var (user, pass) in GetUiCredentialCandidates())
            {
                using var uiReq = CreateUiRequestWithCredentials(HttpMethod.Get, "/api/v1/repo/status", user, pass, candidate);
                using var uiResp = await _http.SendAsync(uiReq, ct);
                if (!uiResp.IsSuccessStatusCode)
                    continue;

                var uiStatus = await uiResp.Content.ReadFromJsonAsync<KopiaRepoStatus>(JsonOptions, ct);
                if (uiStatus is null)
                    continue;

                _options.UiUsername = user;
                _options.UiPassword = pass;
                return (uiStatus.Connected, uiStatus);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Probe Kopia su {Base} fallita", candidate);
        }

        return null;
    }

    /// <summary>
    /// Persists the endpoint for later runs and drops the CSRF token, which came from the previous
    /// server.
    /// </summary>
    private void ApplyDiscoveredBaseUrl(Uri candidate)
    {
        var url = candidate.ToString().TrimEnd('/');
        _options.BaseUrl = url;
        KopiaEndpointStore.SaveBaseUrl(url);
        _csrfToken = null;
        _logger.LogInformation("Kopia endpoint: {Base}", url);
    }

    /// <summary>
    /// Candidate order: configured UI pair, then stored username with UI password, then control
    /// pair. After that come UI and stored usernames with the control password. Pairs with a blank
    /// user or password are skipped.
    /// </summary>
    private IEnumerable<(string User, string Pass)> GetUiCredentialCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<(string, string)>();

        void Add(string? user, string? pass)
        {
            if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass)) return;
            // The NUL separator keeps ("ab","c") and ("a","bc") apart. The set ignores case, so
            // pairs differing only in letter case count as duplicates.
            var key = user + "\0" + pass;
            if (!seen.Add(key))
                return;
            list.Add((user, pass));
        }

        Add(_options.UiUsername, _options.UiPassword);
        Add(KopiaEndpointStore.LoadUiUsername(), _options.UiPassword);
        Add(_options.ControlUsername, _options.ControlPassword);
        Add(_options.UiUsername, _options.ControlPassword);
        Add(KopiaEndpointStore.LoadUiUsername(), _options.ControlPassword);

        return list;
    }

    /// <summary>
    /// Sends no CSRF header; it is only used for GET status requests.
    /// </summary>
    private HttpRequestMessage CreateUiRequestWithCredentials(
        HttpMethod method,
        string path,
        string user,
        string pass,
        Uri? baseUri = null)
    {
        var uri = ResolveRequestUri(baseUri, path);
        return new HttpRequestMessage(method, uri)
        {
            Headers =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic", EncodeBasic(user, pass))
            }
        };
    }

    public async Task<IReadOnlyList<KopiaSource>> GetSourcesAsync(CancellationToken ct = default)
    {
        var response = await GetSourcesResponseAsync(ct);
        // A failed UI fallback yields null, which becomes an empty list.
        return response?.Sources ?? new List<KopiaSource>();
    }

    /// <summary>
    /// Resolve username@host used by Kopia for local snapshot sources.
    /// </summary>
    public async Task<(string UserName, string Host)> ResolveSourceIdentityAsync(
        string? userName,
        string? host,
        CancellationToken ct = default)
    {
        // Both values supplied means no API call. Otherwise only the missing ones are taken from
        // Kopia's local identity.
        if (!string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(host))
            return (userName, host);

        var sources = await GetSourcesResponseAsync(ct);
        var u = !string.IsNullOrWhiteSpace(userName) ? userName : sources?.LocalUsername;
        var h = !string.IsNullOrWhiteSpace(host) ? host : sources?.LocalHost;

        if (string.IsNullOrWhiteSpace(u) || string.IsNullOrWhiteSpace(h))
            throw new InvalidOperationException(
                "Kopia non ha restituito utente/host locali: impossibile individuare la source a cui applicare la policy.");

        return (u, h);
    }

    private async Task<KopiaSourcesResponse?> GetSourcesResponseAsync(CancellationToken ct)
    {
        // Control API first. A non-success there falls back to the UI API; transport exceptions
        // propagate.
        using var req = CreateControlRequest(HttpMethod.Get, "/api/v1/control/sources");
        using var resp = await _http.SendAsync(req, ct);

        if (resp.IsSuccessStatusCode)
            return await resp.Content.ReadFromJsonAsync<KopiaSourcesResponse>(JsonOptions, ct);

        using var uiResp = await SendUiAsync(HttpMethod.Get, "/api/v1/sources", null, ct);
        if (!uiResp.IsSuccessStatusCode)
        {
            _logger.LogWarning("Kopia sources failed: {Status}", uiResp.StatusCode);
            return null;
        }

        return await uiResp.Content.ReadFromJsonAsync<KopiaSourcesResponse>(JsonOptions, ct);
    }

    /// <summary>
    /// List snapshots for a source. <paramref name="all"/> must be <c>true</c> when <paramref name="path"/> is set,
    /// otherwise Kopia runs latest-only for the source and stale-snapshot detection fails.
    /// </summary>
    public async Task<IReadOnlyList<KopiaSnapshotInfo>> ListSnapshotsAsync(
        string? path = null,
        string? userName = null,
        string? host = null,
        bool all = true,
        CancellationToken ct = default)
    {
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(path))
            query.Add("path=" + Uri.EscapeDataString(path));
        if (!string.IsNullOrWhiteSpace(userName))
            query.Add("userName=" + Uri.EscapeDataString(userName));
        if (!string.IsNullOrWhiteSpace(host))
            query.Add("host=" + Uri.EscapeDataString(host));
        if (all)
            query.Add("all=true");

        // Example: path "C:\data", all=true gives "?path=C%3A%5Cdata&all=true".
        var suffix = query.Count > 0 ? "?" + string.Join('&', query) : "";
        using var resp = await SendUiAsync(HttpMethod.Get, "api/v1/snapshots" + suffix, null, ct);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogDebug("Kopia snapshots list failed: {Status}", resp.StatusCode);
            // A failed request returns an empty list rather than throwing.
            return Array.Empty<KopiaSnapshotInfo>();
        }

        var data = await resp.Content.ReadFromJsonAsync<KopiaSnapshotsResponse>(JsonOptions, ct);
        return data?.Snapshots ?? new List<KopiaSnapshotInfo>();
    }

    public async Task TriggerSnapshotAsync(string path, string userName, string host, CancellationToken ct = default)
    {
        var body = new SourcePathRequest
        {
            Source = new KopiaSourceInfo { Path = path, UserName = userName, Host = host }
        };
        await PostControlAsync("/api/v1/control/trigger-snapshot", body, ct);
    }

    public async Task CancelSnapshotAsync(string path, string userName, string host, CancellationToken ct = default)
    {
        var body = new SourcePathRequest
        {
            Source = new KopiaSourceInfo { Path = path, UserName = userName, Host = host }
        };
        await PostControlAsync("/api/v1/control/cancel-snapshot", body, ct);
    }

    public async Task PauseSourceAsync(string path, string userName, string host, CancellationToken ct = default)
    {
        var body = new SourcePathRequest
        {
            Source = new KopiaSourceInfo { Path = path, UserName = userName, Host = host }
        };
        await PostControlAsync("/api/v1/control/pause-source", body, ct);
    }

    public async Task ResumeSourceAsync(string path, string userName, string host, CancellationToken ct = default)
    {
        var body = new SourcePathRequest
        {
            Source = new KopiaSourceInfo { Path = path, UserName = userName, Host = host }
        };
        await PostControlAsync("/api/v1/control/resume-source", body, ct);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The control endpoint is posted an empty JSON object, "{}".
        await PostControlAsync("/api/v1/control/refresh", new { }, ct);
    }

    /// <summary>
    /// Removes a source from Kopia and deletes all of its snapshots and its policy.
    /// </summary>
    public async Task RemoveSourceAsync(string path, string userName, string host, CancellationToken ct = default)
    {
        var body = new DeleteSnapshotsRequest
        {
            Source = new KopiaSourceInfo { Path = path, UserName = userName, Host = host },
            DeleteSourceAndPolicy = true
        };

        // A factory rather than a content instance, so a CSRF retry can rebuild the body.
        using var resp = await SendUiAsync(HttpMethod.Post, "/api/v1/snapshots/delete", () => JsonContent.Create(body, options: JsonOptions), ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            // The hint only adds guidance; the status and body are always in the message.
            var hint = resp.StatusCode switch
            {
                System.Net.HttpStatusCode.NotFound =>
                    " — Kopia non trova la source «" + path + "». Può essere già stata rimossa.",
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    when err.Contains("csrf", StringComparison.OrdinalIgnoreCase) =>
                    " — Kopia non accetta il token di sicurezza: riavvia Kopia dal dettaglio macchina e riprova.",
                _ => ""
            };
            throw new InvalidOperationException($"Remove source failed ({resp.StatusCode}): {err}{hint}");
        }
    }

    /// <summary>Adds a source directory to Kopia through the UI API.</summary>
    public async Task CreateSourceAsync(string path, bool createSnapshot = false, CancellationToken ct = default)
    {
        var body = new CreateSourceRequest { Path = path, CreateSnapshot = createSnapshot };

        using var resp = await SendUiAsync(HttpMethod.Post, "/api/v1/sources", () => JsonContent.Create(body, options: JsonOptions), ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            var hint = resp.StatusCode switch
            {
                System.Net.HttpStatusCode.BadRequest =>
                    " — Kopia ha rifiutato la richiesta per il percorso «" + path + "».",
                System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden
                    when err.Contains("csrf", StringComparison.OrdinalIgnoreCase) =>
                    " — Kopia non accetta il token di sicurezza: riavvia Kopia dal dettaglio macchina e riprova.",
                _ => ""
            };
            throw new InvalidOperationException($"Create source failed ({resp.StatusCode}): {err}{hint}");
        }
    }

    public async Task SetPolicyAsync(string path, KopiaPolicy policy, string userName, string host, CancellationToken ct = default)
    {
        // Rejected before any request.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(host))
            throw new ArgumentException($"Utente e host obbligatori per la policy di «{path}».");

        var q = $"path={Uri.EscapeDataString(path)}&userName={Uri.EscapeDataString(userName)}&host={Uri.EscapeDataString(host)}";
        using var resp = await SendUiAsync(HttpMethod.Put, "/api/v1/policy?" + q, () => JsonContent.Create(policy, options: JsonOptions), ct);

        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            var hint = resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden &&
                       err.Contains("csrf", StringComparison.OrdinalIgnoreCase)
                ? " — Kopia non accetta il token di sicurezza: riavvia Kopia dal dettaglio macchina e riprova."
                : "";
            throw new InvalidOperationException($"Set policy failed ({resp.StatusCode}): {err}{hint}");
        }
    }

    /// <summary>
    /// Effective Kopia policy for a saved snapshot path (UI API). Returns null if Kopia has no policy.
    /// </summary>
    public async Task<KopiaPolicy?> GetEffectivePolicyAsync(
        string path,
        string? userName = null,
        string? host = null,
        CancellationToken ct = default)
    {
        // A 404, other non-success, unparseable body or exception moves on to the next attempt.
        // Every exception is only logged at debug level, except a cancellation of ct, which is
        // thrown. Null means all attempts gave nothing.
        foreach (var query in BuildPolicyQueryAttempts(path, userName, host))
        {
            try
            {
                using var resp = await SendUiAsync(HttpMethod.Get, "/api/v1/policy?" + query, null, ct);
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    continue;
                if (!resp.IsSuccessStatusCode)
                    continue;

                var json = await resp.Content.ReadAsStringAsync(ct);
                var policy = ParsePolicyJson(json);
                if (policy is not null)
                    return policy;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _logger.LogDebug(ex, "Get policy failed for {Path} ({Query})", path, query);
            }
        }

        return null;
    }

    /// <summary>Effective policy for a source path, or null when Kopia has no policy for it.</summary>
    public async Task<PolicyGetResponse?> GetPolicyAsync(
        string path,
        string? userName = null,
        string? host = null,
        CancellationToken ct = default)
    {
        var policy = await GetEffectivePolicyAsync(path, userName, host, ct);
        return policy is null ? null : new PolicyGetResponse { Policy = policy };
    }

    /// <summary>
    /// Example: path "/data", userName "svc", host null gives "path=%2Fdata&amp;userName=svc" then
    /// "path=%2Fdata". With both blank there is only the path-only attempt.
    /// </summary>
    private static IEnumerable<string> BuildPolicyQueryAttempts(string path, string? userName, string? host)
    {
        var escapedPath = Uri.EscapeDataString(path);
        var attempts = new List<string>();

        if (!string.IsNullOrWhiteSpace(userName) || !string.IsNullOrWhiteSpace(host))
        {
            var parts = new List<string> { "path=" + escapedPath };
            if (!string.IsNullOrWhiteSpace(userName))
                parts.Add("userName=" + Uri.EscapeDataString(userName));
            if (!string.IsNullOrWhiteSpace(host))
                parts.Add("host=" + Uri.EscapeDataString(host));
            attempts.Add(string.Join("&", parts));
        }

        attempts.Add("path=" + escapedPath);
        return attempts;
    }

    /// <summary>
    /// Accepts a body wrapped as {"policy":{...}} or a bare policy having scheduling, retention or
    /// files. Anything else gives null. Invalid JSON throws.
    /// </summary>
    private static KopiaPolicy? ParsePolicyJson(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (root.TryGetProperty("policy", out var wrapped))
            return JsonSerializer.Deserialize<KopiaPolicy>(wrapped.GetRawText(), JsonOptions);

        if (root.TryGetProperty("scheduling", out _) ||
            root.TryGetProperty("retention", out _) ||
            root.TryGetProperty("files", out _))
            return JsonSerializer.Deserialize<KopiaPolicy>(json, JsonOptions);

        return null;
    }

    /// <summary>Best-effort Kopia version from the control API.</summary>
    public async Task<string?> TryGetVersionAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = CreateControlRequest(HttpMethod.Get, "/api/v1/control/status");
            using var resp = await _http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
                return null;

            await using var stream = await resp.Content.ReadAsStreamAsync(ct);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            // kopiaBuildVersion wins over buildVersion. A non-string value throws and ends as
            // null.
            if (doc.RootElement.TryGetProperty("kopiaBuildVersion", out var v))
                return v.GetString();
            if (doc.RootElement.TryGetProperty("buildVersion", out var bv))
                return bv.GetString();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Unable to read Kopia version");
        }

        return null;
    }

    /// <summary>
    /// Control API calls carry no CSRF token. A non-success status throws with the response body in
    /// the message.
    /// </summary>
    private async Task PostControlAsync(string path, object body, CancellationToken ct)
    {
        using var req = CreateControlRequest(HttpMethod.Post, path);
        req.Content = JsonContent.Create(body, options: JsonOptions);

        using var resp = await _http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var err = await resp.Content.ReadAsStringAsync(ct);
            throw new InvalidOperationException($"Kopia {path} failed ({resp.StatusCode}): {err}");
        }
    }

    private HttpRequestMessage CreateControlRequest(HttpMethod method, string path, Uri? baseUri = null)
    {
        var uri = ResolveRequestUri(baseUri, path);
        var req = new HttpRequestMessage(method, uri);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", EncodeBasic(_options.ControlUsername, _options.ControlPassword));
        return req;
    }

    private HttpRequestMessage CreateUiRequest(HttpMethod method, string path, string? csrfToken)
    {
        var uri = ResolveRequestUri(null, path);
        var req = new HttpRequestMessage(method, uri);

        // Each field falls back to the control value independently. A blank UI password with a set
        // UI username pairs that username with the control password.
        var user = string.IsNullOrWhiteSpace(_options.UiUsername)
            ? _options.ControlUsername
            : _options.UiUsername;
        var pass = string.IsNullOrWhiteSpace(_options.UiPassword)
            ? _options.ControlPassword
            : _options.UiPassword;

        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic", EncodeBasic(user, pass));

        if (!string.IsNullOrWhiteSpace(csrfToken))
            req.Headers.TryAddWithoutValidation("X-Kopia-Csrf-Token", csrfToken);

        return req;
    }

    private async Task<string?> EnsureCsrfTokenAsync(CancellationToken ct)
    {
        var token = _csrfToken;
        // A blank token is passed as stale so the gate does not treat it as a usable cached value.
        return string.IsNullOrWhiteSpace(token) ? await FetchCsrfTokenAsync(token, ct) : token;
    }

    /// <summary>
    /// Fetch (or reuse) the Kopia CSRF token; concurrent callers share a single fetch so a
    /// burst of parallel requests cannot each rotate the cached token and invalidate the others.
    /// </summary>
    private async Task<string?> FetchCsrfTokenAsync(string? staleToken, CancellationToken ct)
    {
        await _csrfGate.WaitAsync(ct);
        try
        {
            var current = _csrfToken;
            // Another caller already replaced the stale token. Example: two requests fail with
            // token A, the first fetches B, and the second sees B differ from A and reuses it.
            if (!string.IsNullOrWhiteSpace(current) &&
                !string.Equals(current, staleToken, StringComparison.Ordinal))
                return current;

            var user = string.IsNullOrWhiteSpace(_options.UiUsername)
                ? _options.ControlUsername : _options.UiUsername;
            var pass = string.IsNullOrWhiteSpace(_options.UiPassword)
                ? _options.ControlPassword : _options.UiPassword;

            // The token is embedded in the root HTML page, fetched with the same credentials UI
            // requests use.
            using var req = new HttpRequestMessage(HttpMethod.Get, GetBaseUri());
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Basic", EncodeBasic(user, pass));

            using var resp = await _http.SendAsync(req, ct);
            var html = await resp.Content.ReadAsStringAsync(ct);
            var match = CsrfMeta.Match(html);
            // The status code is not checked; only the regex decides. A miss stores null, so the
            // next UI call tries again.
            _csrfToken = match.Success ? match.Groups[1].Value : null;

            if (match.Success)
                _logger.LogDebug("CSRF token Kopia acquisito");
            else
                _logger.LogWarning(
                    "CSRF token Kopia non trovato (HTTP {Status}). Le API UI (snapshot/policy) potrebbero fallire; il control API resta usabile.",
                    (int)resp.StatusCode);

            return _csrfToken;
        }
        finally
        {
            _csrfGate.Release();
        }
    }

    /// <summary>
    /// Example: "admin" and "pw" encode "admin:pw" as "YWRtaW46cHc=". Characters outside ASCII are
    /// encoded as '?'.
    /// </summary>
    private static string EncodeBasic(string user, string pass) =>
        Convert.ToBase64String(Encoding.ASCII.GetBytes($"{user}:{pass}"));

    /// <summary>Build targets as <c>http://127.0.0.1:51515/api/v1/...</c> without relative-URI pitfalls.</summary>
    private Uri ResolveRequestUri(Uri? baseUri, string path)
    {
        var root = baseUri ?? GetBaseUri();
        var trimmed = path.TrimStart('/');
        return new Uri(root, trimmed);
    }

    /// <summary>
    /// Example: max 300 keeps the first 300 characters and appends "…".
    /// </summary>
    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "…";
}
