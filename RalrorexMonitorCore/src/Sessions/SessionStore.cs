/*
 * Stores recorded sessions as two files per numeric id, a metadata JSON file and a samples file
 * with one line per sample, in a folder created on construction. StartSession picks the next id
 * and writes both files, AddSamples appends lines, and EndSession rewrites the metadata with an
 * end time. ListSessions, GetSamples and DeleteSession read or remove those files. Every public
 * method holds one lock, so calls from several threads of this process do not interleave their
 * file work.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralrorex.Monitor.Core.Metrics;

namespace Ralrorex.Monitor.Core.Sessions;

/// <summary>
/// Recorded sessions in one folder: "&lt;id&gt;.json" holds the session's target and times,
/// "&lt;id&gt;.samples" its samples, one JSON object a line, appended as they are recorded.
/// </summary>
public sealed class SessionStore
{
    /// <summary>
    /// Lets NaN and infinite doubles be written as JSON strings and read back, where the default
    /// options would throw.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private readonly string _folder;
    private readonly Lock _lock = new();

    public SessionStore(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
    }

    private sealed record Meta(long Id, string Target, DateTime StartedUtc, DateTime? EndedUtc);

    private string MetaPath(long id) => Path.Combine(_folder, id.ToString(CultureInfo.InvariantCulture) + ".json");
    private string SamplesPath(long id) => Path.Combine(_folder, id.ToString(CultureInfo.InvariantCulture) + ".samples");

    public long StartSession(string target, DateTime startedUtc)
    {
        lock (_lock)
        {
            // The next id is one above the highest existing id, or 1 in an empty folder: with
            // 3.json and 7.json present, the new session is 8. Deleting the newest session lets
            // its id be used again.
            var id = Ids().DefaultIfEmpty(0).Max() + 1;
            File.WriteAllText(MetaPath(id), JsonSerializer.Serialize(new Meta(id, target, startedUtc, null), Options));
            // Truncates any leftover samples file that already carries this id.
            File.WriteAllText(SamplesPath(id), "");
            return id;
        }
    }

    /// <summary>Appends the samples; the list is read at once, so the caller may clear it after.</summary>
    public void AddSamples(long id, IReadOnlyList<MetricSample> samples)
    {
        lock (_lock)
            File.AppendAllLines(SamplesPath(id), samples.Select(s => JsonSerializer.Serialize(s, Options)));
    }

    public void EndSession(long id, DateTime endedUtc)
    {
        lock (_lock)
        {
            // A missing or unreadable metadata file leaves the session as it is, and no end time
            // is written.
            if (ReadMeta(id) is { } meta)
                File.WriteAllText(MetaPath(id), JsonSerializer.Serialize(meta with { EndedUtc = endedUtc }, Options));
        }
    }

    /// <summary>Newest first.</summary>
    public IEnumerable<SessionInfo> ListSessions()
    {
        // Sessions whose metadata cannot be read drop out of the list, and each row's sample count
        // reads the whole samples file.
        lock (_lock)
            return Ids().Select(ReadMeta).OfType<Meta>()
                .Select(m => new SessionInfo(m.Id, m.Target, m.StartedUtc, m.EndedUtc, CountSamples(m.Id)))
                .OrderByDescending(s => s.StartedUtc)
                .ToList();
    }

    public IReadOnlyList<MetricSample> GetSamples(long id)
    {
        lock (_lock)
        {
            if (!File.Exists(SamplesPath(id))) return [];
            return File.ReadLines(SamplesPath(id)).Where(l => l.Length > 0)
                .Select(l => JsonSerializer.Deserialize<MetricSample>(l, Options)!)
                .ToList();
        }
    }

    public void DeleteSession(long id)
    {
        lock (_lock)
        {
            File.Delete(MetaPath(id));
            File.Delete(SamplesPath(id));
        }
    }

    /// <summary>
    /// Only files named by a positive integer count; other .json files parse to 0 and are dropped.
    /// </summary>
    private IEnumerable<long> Ids() => Directory.EnumerateFiles(_folder, "*.json")
        .Select(f => long.TryParse(Path.GetFileNameWithoutExtension(f), CultureInfo.InvariantCulture, out var id) ? id : 0)
        .Where(id => id > 0)
        .ToList();

    private Meta? ReadMeta(long id)
    {
        try { return JsonSerializer.Deserialize<Meta>(File.ReadAllText(MetaPath(id)), Options); }
        catch (Exception e) when (e is IOException or JsonException) { return null; }
    }

    private int CountSamples(long id)
        => File.Exists(SamplesPath(id)) ? File.ReadLines(SamplesPath(id)).Count(l => l.Length > 0) : 0;
}
