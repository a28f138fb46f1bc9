/*
 * Brings an installed appsettings.json up to date from a packaged template and applies one-off
 * Kopia migrations. MergeForUpdate starts from the template, copies every non-null installed value
 * over it, runs the migrations and writes the result. ApplyLocalMigrations runs only the
 * migrations on an existing file and rewrites it only when something changed. Both then may delete
 * a cached Kopia base URL file that still points at port 51515.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace KopiaCentral.Agent;

/// <summary>Aggiorna appsettings dopo installazione portable, con migrazioni una tantum per versione.</summary>
public static class AgentAppsettingsUpdater
{
    /// <summary>
    /// Shared by both writers, so every rewrite of appsettings.json comes out indented the same
    /// way.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>Merge aggiornamenti senza sovrascrivere valori locali già presenti; poi migrazioni locali.</summary>
    public static void MergeForUpdate(string installDir, string packagedSettingsPath)
    {
        var path = Path.Combine(installDir, "appsettings.json");
        // A missing template file or a root that is not a JSON object throws here, before the
        // installed file is touched.
        var fresh = JsonNode.Parse(File.ReadAllText(packagedSettingsPath)) as JsonObject
            ?? throw new InvalidOperationException("appsettings nel pacchetto non valido.");

        // Base = impostazioni correnti sul Server; il pacchetto aggiunge solo chiavi mancanti (non sovrascrive valori locali).
        if (File.Exists(path))
        {
            // If the existing file cannot be read or parsed, this throws before anything is
            // written, so the local values are never replaced by the bare template.
            try
            {
                if (JsonNode.Parse(File.ReadAllText(path)) is JsonObject existing)
                    MergePreserveExisting(fresh, existing);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("appsettings.json installato non leggibile: " + ex.Message, ex);
            }
        }

        // Migrations run after the merge, so they can override local values carried over from the
        // old file, such as an installed AutoDiscoverPort of true.
        ApplyLocalMigrationsToRoot(fresh);

        // The cache check below reads the in-memory tree, not the file just written.
        File.WriteAllText(path, fresh.ToJsonString(WriteOptions));
        TryRefreshKopiaEndpointStore(fresh);
    }

    /// <summary>Applica migrazioni locali (Kopia) senza toccare Hub/Agent. Idempotente.</summary>
    public static bool ApplyLocalMigrations(string appsettingsPath)
    {
        // A missing file or a non-object root counts as no change; a file that fails to parse
        // throws to the caller.
        if (!File.Exists(appsettingsPath))
            return false;

        var root = JsonNode.Parse(File.ReadAllText(appsettingsPath)) as JsonObject;
        if (root is null)
            return false;

        var changed = ApplyLocalMigrationsToRoot(root);

        // When nothing changed, the file and the cache are left untouched, so repeated boots do no
        // writes.
        if (!changed)
            return false;

        File.WriteAllText(appsettingsPath, root.ToJsonString(WriteOptions));
        TryRefreshKopiaEndpointStore(root);
        return true;
    }

    /// <summary>
    /// The compound |= does not short-circuit, so the executable and config-file detection still
    /// run after a patch has already reported a change.
    /// </summary>
    private static bool ApplyLocalMigrationsToRoot(JsonObject root)
    {
        var changed = false;
        changed |= ApplyMigrationPatches(root);

        if (root["Kopia"] is JsonObject kopia)
        {
            changed |= TryDetectKopiaExecutable(kopia);
            changed |= TryDetectConfigFile(kopia);
        }

        return changed;
    }

    /// <summary>
    /// Installed values win except where both sides hold an object, which is merged key by key;
    /// arrays and scalars are replaced whole. For example, template {"Kopia":{"A":1,"B":2}} with
    /// installed {"Kopia":{"A":5}} gives {"Kopia":{"A":5,"B":2}}. Installed nulls are skipped, so
    /// the template value stays.
    /// </summary>
    private static void MergePreserveExisting(JsonObject target, JsonObject existing)
    {
        foreach (var pair in existing)
        {
            var key = pair.Key;
            var value = pair.Value;
            if (value is null)
                continue;

            if (target[key] is JsonObject targetObj && value is JsonObject existingObj)
            {
                MergePreserveExisting(targetObj, existingObj);
                continue;
            }

            // The node is cloned because a JsonNode can belong to only one parent, and it still
            // belongs to the installed tree.
            target[key] = value.DeepClone();
        }
    }

    private static bool ApplyMigrationPatches(JsonObject root)
    {
        if (root["Kopia"] is not JsonObject kopia)
            return false;

        // A missing key reads as null, which fails both the "!= false" and "!= true" tests below,
        // so absent flags are written.
        var changed = false;

        // --- Porta fissa 51515 (Kopia UI hardcoded) — niente auto-discovery ---
        if (kopia["AutoDiscoverPort"]?.GetValue<bool>() != false)
        {
            kopia["AutoDiscoverPort"] = false;
            changed = true;
        }
        if (kopia["FixedPortMode"]?.GetValue<bool>() != true)
        {
            kopia["FixedPortMode"] = true;
            changed = true;
        }
        var baseUrl = kopia["BaseUrl"]?.GetValue<string>();
        if (baseUrl is not null && baseUrl.StartsWith("https://127.0.0.1", StringComparison.OrdinalIgnoreCase))
        {
            kopia["BaseUrl"] = "http://" + baseUrl.Substring("https://".Length);
            changed = true;
        }
        if (string.IsNullOrWhiteSpace(kopia["ServerAddress"]?.GetValue<string>()))
        {
            kopia["ServerAddress"] = "127.0.0.1:51515";
            changed = true;
        }
        // Only an absent key is filled, so an explicit false is kept.
        if (kopia["AutoStartServer"] is null)
        {
            kopia["AutoStartServer"] = true;
            changed = true;
        }

        return changed;
    }

    /// <summary>Cancella il file cache se conteneva discovery della vecchia UI :51515.</summary>
    private static void TryRefreshKopiaEndpointStore(JsonObject root)
    {
        if (root["Kopia"] is not { } node)
            return;
        // After the patches have run, FixedPortMode is true whenever Kopia is an object, so this
        // exit is taken only when the flags are missing.
        if (node["FixedPortMode"]?.GetValue<bool>() != true && node["AutoDiscoverPort"]?.GetValue<bool>() != true)
            return;

        var store = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "KopiaCentral",
            "kopia-baseurl.txt");
        if (!File.Exists(store))
            return;
        // Read and delete failures are swallowed, so the settings file that has already been
        // written stays in place and no error is raised.
        try
        {
            var cached = File.ReadAllText(store).Trim();
            if (cached.Contains(":51515", StringComparison.OrdinalIgnoreCase))
                File.Delete(store);
        }
        catch
        {
            /* ignore */
        }
    }

    private static bool TryDetectKopiaExecutable(JsonObject kopia)
    {
        var current = kopia["KopiaExecutablePath"]?.GetValue<string>();
        var exe = KopiaInstallPaths.FindKopiaExecutable(current);
        // A null result means no change. Otherwise the migrated path replaces the configured one.
        var migrated = KopiaInstallPaths.EnsureMachineWideRuntime(exe);
        if (migrated is null)
            return false;
        // The comparison ignores case, so a path that differs only in letter case is not
        // rewritten.
        if (string.Equals(current, migrated, StringComparison.OrdinalIgnoreCase))
            return false;

        kopia["KopiaExecutablePath"] = migrated;
        return true;
    }

    /// <summary>Imposta ConfigFile solo se vuoto o il file referenziato non esiste.</summary>
    private static bool TryDetectConfigFile(JsonObject kopia)
    {
        var current = kopia["ConfigFile"]?.GetValue<string>();
        // A non-blank path to a file that exists is kept as is; detection runs only for a blank or
        // dangling value.
        if (!string.IsNullOrWhiteSpace(current) && File.Exists(current))
            return false;

        var detected = KopiaInstallPaths.FindRepositoryConfig(current);
        if (detected is null)
            return false;

        kopia["ConfigFile"] = detected;
        return true;
    }
}
