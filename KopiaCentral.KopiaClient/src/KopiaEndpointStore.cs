namespace KopiaCentral.KopiaClient;

/// <summary>
/// Remembers the Kopia endpoint found at run time (kopia-baseurl.txt) and the UI username, beside
/// the agent's other state: CommonApplicationData\KopiaCentral on Windows, the "state" folder of
/// the agent's folder elsewhere.
/// </summary>
public static class KopiaEndpointStore
{
    private static string StateDirectory => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
        : Path.Combine(AppContext.BaseDirectory, "state");

    private static string BaseUrlFile => Path.Combine(StateDirectory, "kopia-baseurl.txt");

    private static string UiUsernameFile => Path.Combine(StateDirectory, "kopia-uiuser.txt");

    public static string? LoadBaseUrl() => Read(BaseUrlFile);

    public static void SaveBaseUrl(string url) => Write(BaseUrlFile, url.Trim().TrimEnd('/'));

    public static string? LoadUiUsername() => Read(UiUsernameFile);

    public static void SaveUiUsername(string? userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            try { File.Delete(UiUsernameFile); } catch { }
            return;
        }

        Write(UiUsernameFile, userName.Trim());
    }

    private static string? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var text = File.ReadAllText(path).Trim();
            return text.Length == 0 ? null : text;
        }
        catch
        {
            return null;
        }
    }

    private static void Write(string path, string value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, value);
        }
        catch
        {
            // A cache only: the configured endpoint is used when it cannot be written.
        }
    }
}
