/*
 * When fixed-port mode is on, this syncs the fixed endpoint and builds the KopiaUI server
 * arguments. It publishes them as KOPIA_SERVER_ARGS at machine and user scope and, on Windows,
 * writes a .cmd launcher that sets the variable before starting KopiaUI. ApplyIfNeeded is the
 * single entry point, and the _lastApplied timestamp limits it to one run per ten minutes unless
 * force is set. Failures in the environment and script steps are swallowed, so those steps do not
 * throw to the caller.
 */
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

/// <summary>
/// Applica KOPIA_SERVER_ARGS per porta fissa (env + script launcher).
/// </summary>
public sealed class KopiaUiFixedPortConfigurator(
    IOptions<KopiaServerOptions> options,
    ILogger<KopiaUiFixedPortConfigurator> logger)
{
    /// <summary>
    /// Starts at MinValue so the first call always passes the throttle; it is updated only after a
    /// full apply.
    /// </summary>
    private DateTimeOffset _lastApplied = DateTimeOffset.MinValue;

    public void ApplyIfNeeded(bool force = false)
    {
        var opt = options.Value;
        if (!opt.FixedPortMode)
            return;

        // If the last apply was at 10:00, a call at 10:07 returns early and one at 10:10 or later
        // applies again.
        if (!force && DateTimeOffset.UtcNow - _lastApplied < TimeSpan.FromMinutes(10))
            return;

        KopiaFixedPortHelper.SyncFixedEndpoint(opt);
        var args = KopiaFixedPortHelper.BuildKopiaUiServerArgs(opt);

        TrySetEnvironment("KOPIA_SERVER_ARGS", args);
        WriteLauncherScript(args);
        _lastApplied = DateTimeOffset.UtcNow;
        logger.LogDebug("KopiaUI configurato per porta fissa: {Args}", args);
    }

    private static void TrySetEnvironment(string name, string value)
    {
        // Each scope is tried on its own, so a denied Machine write still leaves the User variable
        // set.
        foreach (var target in new[]
                 {
                     EnvironmentVariableTarget.Machine,
                     EnvironmentVariableTarget.User
                 })
        {
            try
            {
                Environment.SetEnvironmentVariable(name, value, target);
            }
            catch
            {
                // Service may not have Machine env write rights.
            }
        }
    }

    private void WriteLauncherScript(string serverArgs)
    {
        // Non-Windows hosts get only the environment variables.
        if (!OperatingSystem.IsWindows())
            return;

        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "KopiaCentral");
            Directory.CreateDirectory(dir);

            var kopiaUiExe = ResolveKopiaUiExe();
            var cmdPath = Path.Combine(dir, "KopiaUI-fixed-port.cmd");
            // Without a found executable, the script only sets the variable, echoes the arguments
            // and pauses. Otherwise it starts KopiaUI, which inherits the variable from the cmd
            // session.
            var body = kopiaUiExe is null
                ? $"@echo off\r\nrem KopiaCentral — KopiaUI con porta fissa\r\nset KOPIA_SERVER_ARGS={serverArgs}\r\necho Avvia KopiaUI dal menu Start. Porta fissa: {serverArgs}\r\npause"
                : $"@echo off\r\nset KOPIA_SERVER_ARGS={serverArgs}\r\nstart \"\" \"{kopiaUiExe}\"";

            // Each apply overwrites any earlier script.
            File.WriteAllText(cmdPath, body);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Scrittura launcher KopiaUI fixed-port fallita");
        }
    }

    private static string? ResolveKopiaUiExe()
    {
        var candidates = new[]
        {
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs",
                "KopiaUI",
                "KopiaUI.exe"),
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "KopiaUI",
                "KopiaUI.exe"),
            Path.Combine(
                Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "",
                "KopiaUI",
                "KopiaUI.exe")
        };

        // Returns the first existing candidate in listed order, or null. If ProgramFiles(x86) is
        // unset, the third candidate becomes a relative path.
        return candidates.FirstOrDefault(File.Exists);
    }
}
