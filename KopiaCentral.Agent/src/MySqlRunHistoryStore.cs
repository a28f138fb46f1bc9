/*
 * Keeps a JSON file of the ten most recent MySQL run logs. Add reads the file, puts the new run at
 * the front, drops entries past the cap and rewrites the whole file, while List reads it and
 * returns the runs newest-first. Both take the same lock, so calls on one instance never
 * interleave their reads and writes.
 */
using KopiaCentral.Contracts;
using Microsoft.Extensions.Hosting;

namespace KopiaCentral.Agent;

public sealed class MySqlRunHistoryStore
{
    private const int MaxRuns = 10;
    private readonly string _path;
    private readonly object _gate = new();
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public MySqlRunHistoryStore(IHostEnvironment env)
    {
        // Windows keeps state under the machine-wide application data folder, and other systems
        // use a "state" folder under the content root.
        var stateDir = OperatingSystem.IsWindows()
            ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "KopiaCentral")
            : System.IO.Path.Combine(env.ContentRootPath, "state");
        System.IO.Directory.CreateDirectory(stateDir);
        _path = System.IO.Path.Combine(stateDir, "mysql-runs.json");
    }

    public List<MySqlRunLogDto> List()
    {
        lock (_gate)
        {
            // Sorts by StartedUtc rather than trusting file order, because Add puts runs at the
            // front in the order they are added, not by start time.
            return LoadUnlocked().OrderByDescending(r => r.StartedUtc).Take(MaxRuns).ToList();
        }
    }

    public void Add(MySqlRunLogDto run)
    {
        lock (_gate)
        {
            var list = LoadUnlocked();
            list.Insert(0, run);
            while (list.Count > MaxRuns)
                list.RemoveAt(list.Count - 1);
            System.IO.File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(list, JsonOptions));
        }
    }

    private List<MySqlRunLogDto> LoadUnlocked()
    {
        if (!System.IO.File.Exists(_path))
            return [];
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<List<MySqlRunLogDto>>(System.IO.File.ReadAllText(_path), JsonOptions) ?? [];
        }
        catch
        {
            // A missing, unreadable or corrupt file reads as empty, so the next Add replaces it
            // with a file holding only the new run.
            return [];
        }
    }
}
