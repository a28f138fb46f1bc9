namespace KopiaCentral.Agent;

/// <summary>Applica migrazioni locali al boot (es. Kopia porta fissa) senza toccare Hub URL.</summary>
public static class AgentStartupSelfHeal
{
    public static void Apply(string installDir)
    {
        var appsettings = Path.Combine(installDir, "appsettings.json");
        if (!File.Exists(appsettings))
            return;

        // Any failure is swallowed so that startup continues with appsettings left as it is.
        try
        {
            AgentAppsettingsUpdater.ApplyLocalMigrations(appsettings);
        }
        catch
        {
            /* ignora */
        }
    }
}
