/*
 * Keeps the history of disk image runs in one JSON file. Add loads the list, appends the new run,
 * trims the list and rewrites the file. List returns at most MaxRuns of the newest runs overall.
 * ListAll returns every run kept after trimming. All access shares one lock, and a missing or
 * unreadable file reads as an empty list.
 */
using Microsoft.Extensions.Hosting;
using System.Text.Json;
using KopiaCentral.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;

namespace KopiaCentral.Agent;

/// <summary>Storico ultimi backup immagine disco (max 10 voci nel JSON).</summary>
public sealed class DiskImageRunHistoryStore
{
    public const int MaxRuns = 10;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();

    public DiskImageRunHistoryStore(IHostEnvironment env)
    {
        var root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : Path.Combine(env.ContentRootPath, "state");
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "disk-image-runs.json");
    }

    /// <summary>
    /// The cap here applies across all runs, so auxiliary runs with no images can push image runs
    /// out of this view.
    /// </summary>
    public List<DiskImageRunLogDto> List()
    {
        lock (_gate)
            return LoadUnlocked()
                .OrderByDescending(r => r.StartedUtc)
                .Take(MaxRuns)
                .ToList();
    }

    /// <summary>Tutti i run persistiti (non limitati a <see cref="MaxRuns"/>), per sync storico Hub.</summary>
    public List<DiskImageRunLogDto> ListAll()
    {
        lock (_gate)
            return LoadUnlocked().OrderByDescending(r => r.StartedUtc).ToList();
    }

    public void Add(DiskImageRunLogDto run)
    {
        lock (_gate)
        {
            var list = LoadUnlocked();
            list.Add(run);
            File.WriteAllText(_path, JsonSerializer.Serialize(Trim(list), JsonOptions));
        }
    }

    /// <summary>
    /// Mantiene gli ultimi <see cref="MaxRuns"/> run «con cicli immagine». Trasferimenti/pulizia senza
    /// file immagine non interrompono più la serie degli snapshot disco in UI.
    /// </summary>
    internal static List<DiskImageRunLogDto> Trim(IEnumerable<DiskImageRunLogDto> runs)
    {
        // Trim keeps up to MaxRuns of the newest runs for each volume key taken from the image
        // files, plus up to MaxRuns of the newest runs with no images. A run with images of two
        // volumes counts toward both volumes, so the file can hold more than MaxRuns entries.
        var ordered = runs.OrderByDescending(r => r.StartedUtc).ToList();

        var byVolume = ordered
            .Where(r => r.ImageFiles.Count > 0)
            .SelectMany(r => r.ImageFiles.Select(f => new
            {
                Key = DiskImageService.ImageVolumeKey(f),
                Run = r
            }))
            .GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.Select(x => x.Run).Distinct().Take(MaxRuns));

        var auxiliary = ordered
            .Where(r => r.ImageFiles.Count == 0)
            .Take(MaxRuns);

        // A run appears once for each of its image files, so Distinct removes those repeats by
        // reference before sorting newest first.
        return byVolume.Concat(auxiliary)
            .Distinct()
            .OrderByDescending(r => r.StartedUtc)
            .ToList();
    }

    private List<DiskImageRunLogDto> LoadUnlocked()
    {
        if (!File.Exists(_path)) return new List<DiskImageRunLogDto>();
        try
        {
            return JsonSerializer.Deserialize<List<DiskImageRunLogDto>>(File.ReadAllText(_path), JsonOptions)
                   ?? new List<DiskImageRunLogDto>();
        }
        catch
        {
            // When the file is corrupt, the next Add rewrites it containing only the new run.
            return new List<DiskImageRunLogDto>();
        }
    }
}
