using KopiaCentral.Contracts;
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>
/// Reports the state of the repository password and applies a new one. The new password is saved
/// first, then the supervised Kopia server is restarted if asked, then the connection is tested if
/// asked. Because saving comes first, a later failure still leaves the password stored, and each
/// failure message says so. Every outcome comes back as an (Ok, Message) pair.
/// </summary>
public sealed class KopiaRepositoryConfigureService(
    IOptions<KopiaServerOptions> options,
    KopiaServerSupervisor supervisor,
    KopiaApiClient kopia,
    ILogger<KopiaRepositoryConfigureService> logger)
{
    public KopiaRepositoryStatusDto GetStatus(bool kopiaRepositoryConnected, KopiaRepoStatus? kopiaStatus)
    {
        var o = options.Value;
        // A password counts as configured if it is set in the options or stored in the password
        // file.
        var configured = KopiaRepositoryPasswordStore.IsConfigured(o.RepositoryPassword);
        // PasswordValid is null when no password is configured, because a failed connection then
        // says nothing about the password.
        return new KopiaRepositoryStatusDto
        {
            PasswordConfigured = configured,
            PasswordValid = configured ? kopiaRepositoryConnected : null,
            ConfigFile = KopiaInstallPaths.FindRepositoryConfig(o.ConfigFile),
            KopiaConfigFile = kopiaStatus?.ConfigFile,
            KopiaHostname = kopiaStatus?.Hostname,
            KopiaUsername = kopiaStatus?.Username,
            KopiaUiRunning = IsKopiaUiRunning()
        };
    }

    private static bool? IsKopiaUiRunning()
    {
        try
        {
            // The process handles are only counted, so each is disposed at once. Null means the
            // process list could not be read.
            var procs = System.Diagnostics.Process.GetProcessesByName("KopiaUI");
            foreach (var p in procs)
                p.Dispose();
            return procs.Length > 0;
        }
        catch
        {
            return null;
        }
    }

    public async Task<(bool Ok, string Message)> ConfigureAsync(
        KopiaRepositoryConfigurePayload payload,
        CancellationToken ct)
    {
        // Blank passwords are rejected here, so the empty check inside Save cannot fire from this
        // path.
        if (payload is null || string.IsNullOrWhiteSpace(payload.Password))
            return (false, "Password repository obbligatoria.");

        KopiaRepositoryPasswordStore.Save(payload.Password.Trim());

        if (payload.RestartKopiaServer)
        {
            try
            {
                await supervisor.RestartForConfigurationAsync(ct);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Riavvio Kopia dopo password repository fallito");
                return (false, AgentErrorFormatter.Format(ex, "Password salvata sul PC, ma Kopia non si è riavviato"));
            }
        }

        // Without a test, success only means the password was stored.
        if (!payload.TestConnection)
            return (true, "Password repository salvata sull'agent.");

        try
        {
            await kopia.RefreshAsync(ct);
            var status = await kopia.GetStatusAsync(ct);
            if (status?.Connected == true)
            {
                // The label falls back from the description to the storage, then to fixed text.
                var label = status.Description ?? status.Storage ?? "repository connesso";
                return (true, $"Password salvata e repository connesso: {label}");
            }

            return (false,
                "Password salvata ma repository non connesso. Verifica repository.config e che la password sia quella di KopiaUI.");
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Test connessione Kopia dopo config password fallito");
            return (false, AgentErrorFormatter.Format(ex, "Password salvata ma test API Kopia fallito"));
        }
    }
}
