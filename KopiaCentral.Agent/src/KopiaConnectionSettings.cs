/*
 * Works out the effective Kopia server connection by layering three sources: a JSON file under the
 * common application data folder, values held by KopiaEndpointStore, and the configured
 * KopiaServerOptions. GetInfo merges them into a KopiaConnectionInfo. Save validates new input,
 * writes the result to both the JSON file and the endpoint store, then calls ApplyToRuntime, which
 * copies the merged values onto the instance returned by _options.Value. The JSON file is read
 * from disk on every call, so no in-memory copy has to be kept in step.
 */
using KopiaCentral.KopiaClient;
using Microsoft.Extensions.Options;

namespace KopiaCentral.Agent;

public sealed class KopiaConnectionSettings
{
    private static string ConfigPath
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "KopiaCentral", "kopia-connection.json");

    private readonly IOptions<KopiaServerOptions> _options;

    public KopiaConnectionSettings(IOptions<KopiaServerOptions> options)
    {
        _options = options;
    }

    public KopiaConnectionInfo GetInfo()
    {
        var pending = LoadPending();
        var options = _options.Value;
        var baseUrl = KopiaEndpointStore.LoadBaseUrl() ?? pending?.BaseUrl ?? options.BaseUrl;
        // For the username the JSON file comes first, then the endpoint store, then the options.
        var uiUsername = pending?.UiUsername
            ?? KopiaEndpointStore.LoadUiUsername()
            ?? options.UiUsername;
        // Passwords come only from the JSON file or the options; the endpoint store is not
        // consulted for them.
        var uiPassword = pending?.UiPassword ?? options.UiPassword;
        var controlPassword = pending?.ControlPassword ?? options.ControlPassword;

        return new KopiaConnectionInfo
        {
            BaseUrl = baseUrl.TrimEnd('/'),
            DefaultBaseUrl = options.BaseUrl.TrimEnd('/'),
            UiUsername = uiUsername,
            UiPassword = uiPassword,
            ControlUsername = options.ControlUsername,
            ControlPassword = controlPassword,
            AutoDiscoverPort = pending?.AutoDiscoverPort ?? options.AutoDiscoverPort,
            FixedPortMode = pending?.FixedPortMode ?? options.FixedPortMode,
            HasOverride = pending is not null
                || !string.IsNullOrWhiteSpace(KopiaEndpointStore.LoadBaseUrl())
                || !string.IsNullOrWhiteSpace(KopiaEndpointStore.LoadUiUsername())
        };
    }

    public KopiaConnectionInfo Save(
        string? baseUrl,
        string uiUsername,
        string uiPassword,
        string controlPassword,
        bool? autoDiscoverPort,
        bool updateUiPassword,
        bool updateControlPassword)
    {
        // A blank username is rejected before anything is read or written.
        if (string.IsNullOrWhiteSpace(uiUsername))
            throw new ArgumentException("uiUsername obbligatorio");

        // The current merged view supplies the fallback for every field the caller leaves out.
        var existing = GetInfo();
        var pending = LoadPending() ?? new KopiaConnectionPendingConfig();

        // A blank baseUrl keeps the current effective URL, which may come from the options, rather
        // than clearing it.
        if (!string.IsNullOrWhiteSpace(baseUrl))
            pending.BaseUrl = NormalizeBaseUrl(baseUrl);
        else if (!string.IsNullOrWhiteSpace(existing.BaseUrl))
            pending.BaseUrl = existing.BaseUrl;

        pending.UiUsername = uiUsername.Trim();

        // The UI password is replaced only when updateUiPassword is set and the value is
        // non-blank. With the flag off and nothing in the file, the effective password is copied
        // in. For example, if the flag is set with a blank value, the file's password is kept if
        // there is one; if the file has none, this throws even when the options hold a password.
        if (updateUiPassword && !string.IsNullOrWhiteSpace(uiPassword))
            pending.UiPassword = uiPassword;
        else if (string.IsNullOrWhiteSpace(pending.UiPassword) && !updateUiPassword
                 && !string.IsNullOrWhiteSpace(existing.UiPassword))
            pending.UiPassword = existing.UiPassword;
        else if (string.IsNullOrWhiteSpace(pending.UiPassword))
            throw new ArgumentException("uiPassword obbligatorio");

        // The control password never throws; it stays blank when neither the input nor any source
        // provides one.
        if (updateControlPassword && !string.IsNullOrWhiteSpace(controlPassword))
            pending.ControlPassword = controlPassword;
        else if (string.IsNullOrWhiteSpace(pending.ControlPassword)
                 && !string.IsNullOrWhiteSpace(existing.ControlPassword))
            pending.ControlPassword = existing.ControlPassword;

        // A null autoDiscoverPort keeps the value already in the file and only fills it from the
        // merged view when the file has none.
        if (autoDiscoverPort.HasValue)
            pending.AutoDiscoverPort = autoDiscoverPort.Value;
        else if (pending.AutoDiscoverPort is null)
            pending.AutoDiscoverPort = existing.AutoDiscoverPort;

        // Fixed-port mode cannot be changed here; its current effective value is written into the
        // file.
        pending.FixedPortMode = existing.FixedPortMode;

        SavePending(pending);
        // The endpoint store is updated as well because GetInfo lets the store's URL override the
        // file's; otherwise an older store URL would win.
        KopiaEndpointStore.SaveUiUsername(pending.UiUsername);
        if (!string.IsNullOrWhiteSpace(pending.BaseUrl))
            KopiaEndpointStore.SaveBaseUrl(pending.BaseUrl);
        ApplyToRuntime(pending);
        // Returns a fresh merge, so the caller sees exactly what GetInfo will report from now on.
        return GetInfo();
    }

    /// <summary>
    /// Overwrites the shared options instance with the merged values. ControlUsername and the
    /// configured default URL are left unchanged.
    /// </summary>
    public void ApplyToRuntime(KopiaConnectionPendingConfig? pending = null)
    {
        pending ??= LoadPending();
        var info = GetInfo();
        var options = _options.Value;
        options.BaseUrl = info.BaseUrl;
        options.UiUsername = info.UiUsername;
        options.UiPassword = info.UiPassword;
        options.ControlPassword = info.ControlPassword;
        options.AutoDiscoverPort = info.AutoDiscoverPort;
        options.FixedPortMode = info.FixedPortMode;
        if (info.FixedPortMode)
            KopiaFixedPortHelper.SyncFixedEndpoint(options);
    }

    private static string NormalizeBaseUrl(string url)
    {
        url = url.Trim().TrimEnd('/');
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("L'URL Kopia deve iniziare con http:// o https://");
        return url;
    }

    /// <summary>
    /// A missing or unparsable file yields null, which GetInfo treats as no file override, so a
    /// corrupt file falls back to the store and the options.
    /// </summary>
    private static KopiaConnectionPendingConfig? LoadPending()
    {
        if (!File.Exists(ConfigPath))
            return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<KopiaConnectionPendingConfig>(
                File.ReadAllText(ConfigPath), JsonOptions);
        }
        catch
        {
            return null;
        }
    }

    private static void SavePending(KopiaConnectionPendingConfig config)
    {
        // The directory must exist before the access restriction and the write can touch the file.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // The file holds the UI and control passwords.
        KopiaRepositoryPasswordStore.RestrictToAdministrators(ConfigPath);
        File.WriteAllText(ConfigPath, System.Text.Json.JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>
    /// Indented output with default property naming; the same options are used for reading and
    /// writing.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };
}

/// <summary>
/// Every property is nullable, so a field missing from the JSON means "not set" and GetInfo falls
/// through to the store or the options.
/// </summary>
public sealed class KopiaConnectionPendingConfig
{
    public string? BaseUrl { get; set; }
    public string? UiUsername { get; set; }
    public string? UiPassword { get; set; }
    public string? ControlPassword { get; set; }
    public bool? AutoDiscoverPort { get; set; }
    public bool? FixedPortMode { get; set; }
}

/// <summary>
/// The merged, effective connection. DefaultBaseUrl is always the configured options URL, so
/// callers can compare it with BaseUrl.
/// </summary>
public sealed class KopiaConnectionInfo
{
    public required string BaseUrl { get; init; }
    public required string DefaultBaseUrl { get; init; }
    public required string UiUsername { get; init; }
    public required string UiPassword { get; init; }
    public required string ControlUsername { get; init; }
    public required string ControlPassword { get; init; }
    public bool AutoDiscoverPort { get; init; }
    public bool FixedPortMode { get; init; }
    public bool HasOverride { get; init; }
}
