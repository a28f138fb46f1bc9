using System.Runtime.InteropServices;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>Enrols the agent with the hub, follows a migration and applies what the hub sends back.</summary>
public sealed class HubEnrollmentService(
    HubApiClient hub,
    HubConnectionSettings connection,
    AgentStateStore stateStore,
    ConnectionStatusService connections,
    FullHashSnapshotService fullHash,
    IOptions<AgentOptions> options,
    ILogger<HubEnrollmentService> logger)
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(15);

    /// <summary>Enrols, retrying until the hub accepts or the agent stops, and saves the state.</summary>
    public async Task<AgentPersistedState> EnrollAsync(CancellationToken ct)
    {
        while (true)
        {
            try
            {
                return await EnrollOnceAsync(null, ct);
            }
            // Only the agent's stop ends the retries; a hub call that times out is retried too.
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                connections.RecordHubFailure(connection.EffectiveHubUrl, "Registrazione Hub fallita: " + ex.Message);
                logger.LogWarning("Registrazione Hub fallita ({Url}): {Message}. Nuovo tentativo tra {Delay}s.",
                    connection.EffectiveHubUrl, ex.Message, RetryDelay.TotalSeconds);
                await Task.Delay(RetryDelay, ct);
            }
        }
    }

    /// <summary>The saved state when the agent has credentials; otherwise one enrolment attempt.</summary>
    public async Task<AgentPersistedState> EnsureEnrolledAsync(CancellationToken ct)
    {
        var state = stateStore.Load();
        if (state is not null && state.AgentId != Guid.Empty && !string.IsNullOrWhiteSpace(state.ApiKey))
            return state;
        return await EnrollOnceAsync(null, ct);
    }

    /// <summary>Local override of the Kopia management switch wins over the hub's setting.</summary>
    public AgentPersistedState ApplySettings(AgentPersistedState state, HubAgentSettings settings)
    {
        if (state.KopiaManagementEnabled is { } local)
            settings.KopiaManagementEnabled = local;
        return state;
    }

    /// <summary>Enrols on the hub now in the settings (after SetHubUrl or SaveConnection).</summary>
    public async Task<AgentPersistedState> MigrateToHubAsync(string? enrollmentToken, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(enrollmentToken))
            connection.SaveConnection(null, enrollmentToken, forceReenroll: false);
        return await EnrollOnceAsync(enrollmentToken, ct);
    }

    /// <summary>Hands the hub's full re-read switch and interval on; null means no change.</summary>
    public Task<AgentPersistedState> ApplyHeartbeatResponseAsync(
        AgentPersistedState state, HeartbeatResponse response, HubApiClient hubClient, CancellationToken ct)
    {
        fullHash.Configure(response.FullHashEnabled, response.FullHashIntervalDays);
        return Task.FromResult(state);
    }

    private async Task<AgentPersistedState> EnrollOnceAsync(string? enrollmentToken, CancellationToken ct)
    {
        var hubUrl = connection.EffectiveHubUrl;
        connections.RecordHubEnrolling(hubUrl, "Registrazione sulla console Hub…");
        var response = await hub.EnrollAsync(new EnrollRequest
        {
            EnrollmentToken = enrollmentToken ?? connection.EffectiveEnrollmentToken,
            Hostname = Environment.MachineName,
            DisplayName = string.IsNullOrWhiteSpace(options.Value.DisplayName) ? Environment.MachineName : options.Value.DisplayName,
            OsDescription = RuntimeInformation.OSDescription,
            AgentVersion = typeof(HubEnrollmentService).Assembly.GetName().Version?.ToString() ?? "1.0.0",
        }, ct);

        var state = stateStore.Load() ?? new AgentPersistedState();
        state.AgentId = response.AgentId;
        state.ApiKey = response.ApiKey;
        state.DisplayName = response.DisplayName;
        stateStore.Save(state);
        connections.RecordHubSuccess(hubUrl, state.AgentId, "Registrazione Hub completata");
        logger.LogInformation("Agent registrato su {Hub}: {Name} ({Id})", hubUrl, state.DisplayName, state.AgentId);
        return state;
    }
}
