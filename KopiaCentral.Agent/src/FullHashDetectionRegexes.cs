/*
 * Case-insensitive generated regexes for disk image names: one captures the drive letter after
 * disk_, the other matches a whole .vhdx name, capturing eight- and six-digit groups.
 */
using System.Text.RegularExpressions;

namespace KopiaCentral.Agent;

/// <summary>Regex per nomino disco immagine: disk_{unità}_{payload}.vhdx</summary>
public static partial class FullHashDetectionRegexes
{
    [GeneratedRegex(@"^disk_([A-Z])_", RegexOptions.IgnoreCase)]
    public static partial Regex DiskImagePathDriveUnit();

    [GeneratedRegex(
        @"^disk_[A-Z]_(\d{8})_(\d{6})\.vhdx$",
        RegexOptions.IgnoreCase)]
    public static partial Regex DiskImageBackupNamePayload();
}
