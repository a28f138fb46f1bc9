/*
 * Resolves the hub URL and enrolment token on every access. It loads the agent's persisted state
 * and falls back to AgentOptions for what the state does not override. SetHubUrl and
 * SaveConnection do load-modify-save under a lock; the read members do not lock. A state file that
 * fails with an IO or JSON error counts as absent, so the configured values apply.
 */
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>
/// Hub URL and enrollment token: the overrides saved in the agent state
/// (HubUrlOverride, EnrollmentTokenOverride) win over Agent:HubUrl and Agent:EnrollmentToken.
/// </summary>
public sealed class HubConnectionSettings(IOptions<AgentOptions> options, AgentStateStore stateStore)
{
    /// <summary>
    /// Serializes the two writers of this instance so one does not overwrite the other's freshly
    /// saved fields.
    /// </summary>
    private readonly object _gate = new();

    public string EffectiveHubUrl => HubUrlOf(LoadState());

    public string EffectiveEnrollmentToken => TokenOf(LoadState());

    /// <summary>Saves <paramref name="url"/> as the hub URL; false when it is blank or already in use.</summary>
    public bool SetHubUrl(string url)
    {
        var normalized = NormalizeUrl(url);
        lock (_gate)
        {
            var state = LoadState();
            if (string.Equals(normalized, HubUrlOf(state), StringComparison.OrdinalIgnoreCase))
                return false;
            // With no readable state a new one is created, and saving it writes a state holding
            // only the override.
            state ??= new AgentPersistedState();
            state.HubUrlOverride = normalized;
            stateStore.Save(state);
            return true;
        }
    }

    /// <summary>
    /// A blank URL or token keeps the current one. <paramref name="forceReenroll"/> drops the
    /// agent's credentials so that it enrols again with the new settings.
    /// </summary>
    public void SaveConnection(string? hubUrl, string? enrollmentToken, bool forceReenroll)
    {
        lock (_gate)
        {
            var state = LoadState() ?? new AgentPersistedState();
            if (!string.IsNullOrWhiteSpace(hubUrl))
                state.HubUrlOverride = NormalizeUrl(hubUrl);
            if (!string.IsNullOrWhiteSpace(enrollmentToken))
                state.EnrollmentTokenOverride = enrollmentToken.Trim();
            if (forceReenroll)
            {
                // EnsureEnrolledAsync treats an empty AgentId or blank ApiKey as not enrolled, so
                // the next call enrols again.
                state.AgentId = Guid.Empty;
                state.ApiKey = "";
            }
            stateStore.Save(state);
        }
    }

    public HubConnectionInfo GetInfo()
    {
        var state = LoadState();
        return new HubConnectionInfo
        {
            HubUrl = HubUrlOf(state),
            DefaultHubUrl = options.Value.HubUrl.TrimEnd('/'),
            EnrollmentTokenConfigured = !string.IsNullOrWhiteSpace(TokenOf(state)),
            HasOverride = !string.IsNullOrWhiteSpace(state?.HubUrlOverride) || !string.IsNullOrWhiteSpace(state?.EnrollmentTokenOverride),
            AgentId = state is { AgentId: var id } && id != Guid.Empty ? id : null,
        };
    }

    private string HubUrlOf(AgentPersistedState? state) =>
        (state?.HubUrlOverride ?? options.Value.HubUrl ?? "").Trim().TrimEnd('/');

    /// <summary>
    /// No trimming here; SaveConnection trims a token before storing it.
    /// </summary>
    private string TokenOf(AgentPersistedState? state) => state?.EnrollmentTokenOverride ?? options.Value.EnrollmentToken;

    private AgentPersistedState? LoadState()
    {
        try
        {
            return stateStore.Load();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private static string NormalizeUrl(string url)
    {
        url = url.Trim().TrimEnd('/');
        // The scheme check ignores case. "hub.local:5000" throws ArgumentException, which
        // SetHubUrl raises before taking the lock.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("L'URL Hub deve iniziare con http:// o https://");
        return url;
    }
}

public sealed class HubConnectionInfo
{
    public required string HubUrl { get; init; }
    public required string DefaultHubUrl { get; init; }
    public bool EnrollmentTokenConfigured { get; init; }
    public bool HasOverride { get; init; }
    public Guid? AgentId { get; init; }
}
