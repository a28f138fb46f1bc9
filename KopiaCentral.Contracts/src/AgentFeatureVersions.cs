/*
 * Holds one three-part dotted version string per named feature as compile-time constants; they are
 * plain text, so any ordering between them depends on how callers parse and compare them.
 */
namespace KopiaCentral.Contracts;

public static class AgentFeatureVersions
{
    public const string RepositoryConfigure = "1.2.8";
    public const string CloudArchive = "1.2.9";
    public const string CloudArchiveConnectionTest = "1.2.10";
    public const string CloudArchiveUploadAll = "1.2.23";
    public const string CloudArchiveBrowse = "1.2.24";
    public const string RemoveSource = "1.2.31";
    public const string FolderS3 = "1.2.32";
    public const string DiskImageEstimate = "1.2.64";
    public const string ScheduledRunRules = "1.2.66";
    public const string LastCompleteSnapshot = "1.2.69";
    public const string BackupDayEvents = "1.2.70";
    public const string SnapshotTrigger = "1.2.71";
}
