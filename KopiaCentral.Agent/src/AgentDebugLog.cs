using KopiaCentral.Contracts;

namespace KopiaCentral.Agent;

/// <summary>
/// Appends diagnostic lines to agent-debug.log in the agent's logs folder, beside
/// agent-fatal.log; best effort, never throws.
/// </summary>
internal static class AgentDebugLog
{
    private static readonly object Gate = new();

    public static void Write(string tag, string message)
    {
        try
        {
            var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral", "logs");
            Directory.CreateDirectory(logDir);
            lock (Gate)
                File.AppendAllText(Path.Combine(logDir, "agent-debug.log"),
                    $"{KcTime.LogStamp(DateTimeOffset.UtcNow)} [{tag}] {message}\r\n");
        }
        catch
        {
            // ignore
        }
    }
}
