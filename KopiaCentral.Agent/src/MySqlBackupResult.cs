/*
 * Holds the result of a MySQL backup: the zip archive and its files, total size in bytes, the
 * databases included and the output directory.
 */
using System.Collections.Generic;

namespace KopiaCentral.Agent;

public sealed class MySqlBackupResult
{
    public required string ZipPath { get; set; }
    public required List<string> ZipFiles { get; set; }
    public required long SizeBytes { get; set; }
    public required List<string> Databases { get; set; }
    public required string OutputDirectory { get; set; }
}
