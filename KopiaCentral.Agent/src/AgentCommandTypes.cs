/*
 * Lists the hub command types the agent handles and marks the six that run in the background.
 * Lookups in the background set ignore case.
 */
namespace KopiaCentral.Agent;

/// <summary>The hub command types that CommandExecutor handles.</summary>
public static class AgentSupportedCommands
{
    public static readonly IReadOnlyList<string> All =
    [
        "create-source", "remove-source", "trigger-snapshot", "cancel-snapshot", "pause-source", "resume-source",
        "set-policy", "refresh", "filesystem-browse",
        "mysql-configure", "mysql-list-databases", "mysql-backup", "mysql-cancel",
        "disk-image-configure", "disk-image-smb-test", "disk-image-run", "disk-image-estimate", "disk-image-cancel",
        "disk-image-delete",
        "update-agent", "update-kopia", "agent-set-hub-url",
        "kopia-repository-configure", "kopia-management-configure",
        "cloud-archive-configure", "cloud-archive-test-connection", "cloud-archive-upload-all", "cloud-archive-browse",
        "folder-s3-configure", "folder-s3-run", "folder-s3-cancel", "folder-s3-smb-test",
    ];
}

/// <summary>
/// Background handling is decided only by membership in LongRunning. Every other type, including
/// one that is not in the supported list, counts as short.
/// </summary>
public static class AgentCommandTypes
{
    /// <summary>Backups, images, uploads and updates: run in the background with progress reports.</summary>
    private static readonly HashSet<string> LongRunning = new(StringComparer.OrdinalIgnoreCase)
    {
        "mysql-backup", "disk-image-run", "cloud-archive-upload-all", "folder-s3-run", "update-agent", "update-kopia",
    };

    /// <summary>
    /// A null type gives false. The ignore-case set makes "Update-Agent" and "update-agent" both
    /// long-running, while a type such as "mysql-list-databases" is not.
    /// </summary>
    public static bool IsLongRunning(string? type) => type is not null && LongRunning.Contains(type);
}
