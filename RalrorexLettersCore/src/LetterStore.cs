using System.Linq;
using Ralrorex.Shared;

namespace Ralrorex.Letters.Core;

/// <summary>Briefbestand: <c>%APPDATA%\Ralrorex\letters\archive\{id}\letter.json</c> plus die eingelesenen
/// Originaldateien daneben, damit der Brief auch ohne die App noch auffindbar ist.</summary>
public sealed class LetterStore
{
    private readonly string _root;
    private readonly object _gate = new();

    public LetterStore(string root)
    {
        _root = root;
        Directory.CreateDirectory(root);
    }

    /// <summary>Nach jeder Änderung einer Briefakte (anlegen, aktualisieren, löschen) — der Reiter
    /// und das Erinnerungs-Popup halten sich damit auf dem Stand, ohne Dateisystem zu beobachten.</summary>
    public event Action? Changed;

    public string Root => _root;

    public string FolderOf(Letter letter) => Path.Combine(_root, letter.Id);

    public string? OriginalPath(Letter letter) =>
        letter.OriginalFile is null ? null : Path.Combine(FolderOf(letter), letter.OriginalFile);

    /// <summary>Neueste Einlesung zuerst.</summary>
    public IReadOnlyList<Letter> All()
    {
        lock (_gate)
        {
            var list = new List<Letter>();
            // Folders without letter.json, or where loading yields null, are skipped, so one
            // broken record doesn't hide the rest.
            foreach (var dir in Directory.EnumerateDirectories(_root))
            {
                var file = Path.Combine(dir, "letter.json");
                if (!File.Exists(file)) continue;
                var l = JsonFile.LoadOrDefault<Letter?>(file, () => null);
                if (l is not null) list.Add(l);
            }
            return list.OrderByDescending(l => l.Added).ToList();
        }
    }

    public Letter? Get(string id)
    {
        var file = Path.Combine(_root, id, "letter.json");
        return File.Exists(file) ? JsonFile.LoadOrDefault<Letter?>(file, () => null) : null;
    }

    /// <summary>Legt eine Briefakte an, kopiert die Eingangsdatei daneben.</summary>
    public Letter Create(string? sourceFile, string text = "")
    {
        var letter = new Letter { Text = text };
        Directory.CreateDirectory(FolderOf(letter));
        // A missing source file gives a letter without OriginalFile instead of throwing.
        if (sourceFile is not null && File.Exists(sourceFile))
        {
            letter.OriginalFile = "original" + Path.GetExtension(sourceFile).ToLowerInvariant();
            File.Copy(sourceFile, Path.Combine(FolderOf(letter), letter.OriginalFile));
        }
        Save(letter);
        return letter;
    }

    /// <summary>Briefakte aus einer eingefügten Bilddatei — liegt das Bild nur im Speicher, kann
    /// die Erkennung es erst sehen, wenn es einen Ordner auf der Festplatte hat.</summary>
    public Letter CreateFromImage(byte[] png)
    {
        var letter = new Letter { OriginalFile = "original.png" };
        Directory.CreateDirectory(FolderOf(letter));
        // The image is written before Save, so letter.json is stored only after its original
        // exists.
        File.WriteAllBytes(Path.Combine(FolderOf(letter), letter.OriginalFile), png);
        Save(letter);
        return letter;
    }

    public void Save(Letter letter)
    {
        lock (_gate) JsonFile.Save(Path.Combine(FolderOf(letter), "letter.json"), letter);
        // Raised after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
    }

    public void Delete(Letter letter)
    {
        lock (_gate)
        {
            var folder = FolderOf(letter);
            // Removes the original file together with the record. A missing folder is not an
            // error.
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        Changed?.Invoke();
    }

    /// <summary>Briefe, die innerhalb von <paramref name="days"/> Tagen fällig oder schon überfällig sind —
    /// überfällig zuerst, dann nach Frist. Offene Briefe ohne erkannte Frist sind hier nicht dabei;
    /// die stehen im Reiter und warten auf eine Eingabe.</summary>
    public static IReadOnlyList<(Letter Letter, LetterDeadline Deadline)> DueSoon(
        IEnumerable<Letter> letters, DateOnly today, int days)
    {
        // Zero or negative days turn reminders off, which matches ReminderDays 0, so nothing is
        // returned.
        if (days <= 0) return new List<(Letter, LetterDeadline)>();
        // Letters already reminded today are skipped. An overdue deadline gives a negative day
        // difference, so it always passes the limit. With days 3, a deadline 2 days ago gives -2
        // and is kept, while one 5 days ahead is dropped. Sorting by date puts the overdue ones
        // first.
        return letters
            .Where(l => l.Status == LetterStatus.Open && l.RemindedOn != today)
            .Select(l => (Letter: l, Deadline: l.NextDeadline(today)))
            .Where(x => x.Deadline?.Date is { } d && d.DayNumber - today.DayNumber <= days)
            .Select(x => (x.Letter, Deadline: x.Deadline!))
            .OrderBy(x => x.Deadline.Date)
            .ToList();
    }
}
