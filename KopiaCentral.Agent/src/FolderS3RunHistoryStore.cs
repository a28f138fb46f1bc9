/*
 * Keeps a log of the last ten upload runs, newest first, in its own JSON file in the same state
 * directory as the settings. Add reloads the file, prepends the run, trims the list and rewrites
 * it under a lock. List reloads the file and returns at most ten runs ordered by start time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using KopiaCentral.Contracts;
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Agent;

/// <summary>Ultimi 10 upload cartelle S3, per mostrare esiti su host/menu.</summary>
public sealed class FolderS3RunHistoryStore
{
    private const int MaxRuns = 10;
    private readonly string _path;
    private readonly object _gate = new();

    public FolderS3RunHistoryStore(IHostEnvironment env)
    {
        var dir = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "folder-s3-runs.json");
    }

    public List<FolderS3RunLogDto> List()
    {
        lock (_gate)
        {
            // Sorts by start time again instead of relying on file order, so whatever the file
            // holds, at most the ten latest runs come back.
            return LoadUnlocked()
                .OrderByDescending(r => r.StartedUtc)
                .Take(MaxRuns)
                .ToList();
        }
    }

    public void Add(FolderS3RunLogDto run)
    {
        lock (_gate)
        {
            var list = LoadUnlocked();
            // The newest run goes first, so trimming from the end drops the oldest. For example,
            // adding an 11th run removes the entry at index 10.
            list.Insert(0, run);
            while (list.Count > MaxRuns)
            {
                list.RemoveAt(list.Count - 1);
            }

            File.WriteAllText(_path, JsonSerializer.Serialize(list, JsonOptions));
        }
    }

    /// <summary>
    /// A missing or unparseable file gives an empty list, and the next Add overwrites it.
    /// </summary>
    private List<FolderS3RunLogDto> LoadUnlocked()
    {
        if (!File.Exists(_path))
        {
            return new List<FolderS3RunLogDto>();
        }

        try
        {
            return JsonSerializer.Deserialize<List<FolderS3RunLogDto>>(File.ReadAllText(_path), JsonOptions) ?? new List<FolderS3RunLogDto>();
        }
        catch
        {
            return new List<FolderS3RunLogDto>();
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
