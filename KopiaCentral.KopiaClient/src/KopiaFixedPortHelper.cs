using System.Diagnostics;

namespace KopiaCentral.KopiaClient;

/// <summary>Fixed-port mode: the Kopia server always listens on Kopia:ServerAddress.</summary>
public static class KopiaFixedPortHelper
{
    /// <summary>
    /// Address the server is started on and the base URL of fixed-port mode: "127.0.0.1:51515"
    /// gives "http://127.0.0.1:51515", and a blank address the default one.
    /// </summary>
    public static string NormalizeBaseUrl(KopiaServerOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ServerAddress))
            return "http://127.0.0.1:51515";
        if (!options.ServerAddress.Contains("://", StringComparison.Ordinal))
            return "http://" + options.ServerAddress;
        return options.ServerAddress;
    }

    /// <summary>Points the options, and the stored endpoint, at the fixed address.</summary>
    public static void SyncFixedEndpoint(KopiaServerOptions options)
    {
        var url = NormalizeBaseUrl(options).TrimEnd('/');
        options.BaseUrl = url;
        if (!string.Equals(KopiaEndpointStore.LoadBaseUrl(), url, StringComparison.OrdinalIgnoreCase))
            KopiaEndpointStore.SaveBaseUrl(url);
    }

    /// <summary>The server arguments the agent itself starts Kopia with, for KopiaUI.</summary>
    public static string BuildKopiaUiServerArgs(KopiaServerOptions options)
    {
        var uiUser = string.IsNullOrWhiteSpace(options.UiUsername) ? "kopia" : options.UiUsername;
        var uiPass = string.IsNullOrWhiteSpace(options.UiPassword) ? options.ControlPassword : options.UiPassword;
        return string.Join(' ',
            "--address", NormalizeBaseUrl(options),
            "--server-control-username", options.ControlUsername,
            "--server-control-password", options.ControlPassword,
            "--server-username", uiUser,
            "--server-password", uiPass,
            "--insecure");
    }

    /// <summary>A Kopia process runs but nothing listens on the fixed port: it took a dynamic one.</summary>
    public static bool HasDynamicPortConflict(KopiaServerOptions options)
    {
        var fixedPort = new Uri(NormalizeBaseUrl(options)).Port;
        var running = Process.GetProcessesByName("kopia").Length + Process.GetProcessesByName("KopiaUI").Length > 0;
        return running && !KopiaLocalDiscovery.FindListeningPorts().Contains(fixedPort);
    }

    public static string DescribeFixedPort(KopiaServerOptions options) =>
        $"porta fissa: Kopia deve essere in ascolto su {NormalizeBaseUrl(options)} (Kopia:ServerAddress)";
}
