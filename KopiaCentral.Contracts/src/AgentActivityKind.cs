/*
 * Numbered kinds of agent activity, each value fixed explicitly from zero.
 */
namespace KopiaCentral.Contracts;

public enum AgentActivityKind
{
    Kopia = 0,
    MySql = 1,
    DiskImage = 2,
    CloudArchive = 3,
    FolderS3 = 4,
}
