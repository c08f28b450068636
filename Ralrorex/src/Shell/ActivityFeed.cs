using Ralrorex.Calls.App;
using Ralrorex.Chat.App;
using Ralrorex.Flow.App;
using Ralrorex.Image.App;
using Ralrorex.Letters.App.Services;
using Ralrorex.Media.App;
using Ralrorex.Music.App;
using Ralrorex.Notebook.App;
using Ralrorex.Snap.App;
using Ralrorex.Write.App;
using Ralrorex.X.App;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralrorex.Shell;
/// <summary>
/// One row of the timeline, built from whichever module's history it came from. Clicks and search
/// see only this, not the module's own entry.
/// </summary>
internal sealed class ActivityItem
{
    private static readonly Brush FlowBrush = Frozen(Color.FromRgb(138, 180, 255));
    private static readonly Brush SnapBrush = Frozen(Color.FromRgb(34,  211, 238));
    private static readonly Brush WriteBrush = Frozen(Color.FromRgb(167, 139, 250));
    public required ActivityModule Module { get; init; }
    public required string Id { get; init; }
    public required DateTime Timestamp { get; init; }
    public required string Text { get; init; }
    public required string Title { get; init; }
    public required string Details { get; init; }
    public bool Failed { get; init; }
    /// <summary>The raw transcript behind the text - dictation, or the original passed to the model. Shown on double click.</summary>
    public string RawTranscript { get; init; } = string.Empty;
    /// <summary>The 'chief' notification for it - the dictation assistant's reply or error, shown on double click.</summary>
    public string Message { get; init; } = string.Empty;
    public string RawLabel => Module == ActivityModule.Write ? "Original text" : "Raw transcript";
    /// <summary>
    /// A raw transcript identical to the final text is not offered again, so a dictation with no AI
    /// rewrite shows no raw section.
    /// </summary>
    public bool HasRaw => !string.IsNullOrWhiteSpace(RawTranscript) && RawTranscript != Text;
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);
    /// <summary>Picture file behind the item - Snap only.</summary>
    public string? ImagePath { get; init; }
    public BitmapSource? Thumbnail { get; set; }
    public bool IsFlow => Module == ActivityModule.Flow;
    public bool IsSnap => Module == ActivityModule.Snap;
    public string ModuleName => Module switch
    {
        ActivityModule.Flow => "Talk Flow",
        ActivityModule.Snap => "Snap",
        _ => "Write",
    };
    /// <summary>Glyph of the kind of thing it is - not the module's, which the card already shows.</summary>
    public string Icon => Module switch
    {
        ActivityModule.Flow => "\uE720",
        ActivityModule.Snap => "\uE722",
        _ => "\uE70F",
    };
    public Brush ModuleBrush => Module switch
    {
        ActivityModule.Flow => FlowBrush,
        ActivityModule.Snap => SnapBrush,
        _ => WriteBrush,
    };
    /// <summary>
    /// Looked up from the application's resources on every read, so this needs Application.Current,
    /// and both keys must exist or FindResource throws.
    /// </summary>
    public Brush TextBrush => (Brush)Application.Current.FindResource(Failed ? "RfDanger" : "RfText");
    /// <summary>One readable line - the newlines of a long answer back are whitespace here.</summary>
    public string Preview
    {
        get
        {
            var one = Text.ReplaceLineEndings(" ").Trim();
            // Capped at 140 characters plus an ellipsis, so a 200-character answer shows its first
            // 140.
            return one.Length <= 140 ? one : one[..140] + "…";
        }
    }
    public string Meta => $"{Timestamp:ddd dd MMM · HH:mm} · {Title} · {Details}";
    public string When
    {
        get
        {
            // Compared with local now, so timestamps are taken as local time. A timestamp in the
            // future gives a negative age and reads "just now".
            var age = DateTime.Now - Timestamp;
            if (age.TotalMinutes < 1) return "just now";
            if (age.TotalHours < 1) return $"{(int)age.TotalMinutes} min ago";
            // For example, 5 minutes old reads "5 min ago", earlier today reads "14:05", and any
            // other day reads "12 Mar".
            return Timestamp.Date == DateTime.Today ? Timestamp.ToString("HH:mm") : Timestamp.ToString("dd MMM");
        }
    }
    /// <summary>
    /// Frozen, so one brush can be shared by every item and read from any thread.
    /// </summary>
    private static Brush Frozen(Color color) { var b = new SolidColorBrush(color); b.Freeze(); return b; }
}
/// <summary>
/// One timeline out of all of them. Each module already persists its own (Flow's dictation history,
/// Snap's, Write's) - rather than running a second copy of those, this collects what is there, on
/// demand: when the tab opens, and on a search. Clearing one removes it from its original place.
///
/// A feature nobody used has nothing, and still shows - the timeline is about how you use Ralrorex,
/// not how often.
/// </summary>
internal static class ActivityFeed
{
    /// <summary>Something new was recorded somewhere - the Activity tab catches up without being asked.</summary>
    public static event Action? Changed;
    /// <summary>Called once, when the hub comes up.</summary>
    public static void Attach()
    {
        // Only the modules that are actually running have a history of their own to watch.
        if (FlowModule.IsRunning) FlowModule.Host.History.Changed += () => Changed?.Invoke();
        // These handlers are never removed, so a second Attach would raise Changed twice per
        // change.
        if (SnapModule.IsRunning) SnapModule.Host.History.Changed += () => Changed?.Invoke();
        if (WriteModule.IsRunning) WriteModule.History.Changed += () => Changed?.Invoke();
    }
    public static List<ActivityItem> Load(ActivityModule? only = null, string query = "", int max = 300)
    {
        var all = new List<ActivityItem>();
        // "is null or Flow" binds tighter than &&, so this reads (no filter, or Flow) and Flow
        // running. A stopped module contributes nothing even without a filter.
        if (only is null or ActivityModule.Flow && FlowModule.IsRunning)
            all.AddRange(FlowModule.Host.History.Snapshot().Select(FromFlow));
        if (only is null or ActivityModule.Snap && SnapModule.IsRunning)
        {
            var store = SnapModule.Host.History;
            all.AddRange(store.Snapshot().Select(e => FromSnap(e, store.ImagePath(e))));
        }
        if (only is null or ActivityModule.Write && WriteModule.IsRunning)
            all.AddRange(WriteModule.History.Snapshot().Select(FromWrite));
        // An empty query keeps everything. Matching is case-insensitive on Text, RawTranscript and
        // Title only, not Details or Message. The filter runs before sorting newest first and
        // taking max, so max caps the matches.
        return [.. all.Where(i => query.Length == 0
                    || i.Text.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || i.RawTranscript.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || i.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(i => i.Timestamp).Take(max)];
    }
    public static void Remove(ActivityItem item)
    {
        // Goes to the module by Id. If that module is not running, nothing is removed and nothing
        // reports it.
        if (item.IsFlow && FlowModule.IsRunning) FlowModule.Host.History.Remove(item.Id);
        else if (item.IsSnap && SnapModule.IsRunning) SnapModule.Host.History.Remove(item.Id);
        else if (item.Module == ActivityModule.Write && WriteModule.IsRunning) WriteModule.History.Remove(item.Id);
    }
    public static void Clear(ActivityModule module)
    {
        if (module == ActivityModule.Flow && FlowModule.IsRunning) FlowModule.Host.History.Clear();
        else if (module == ActivityModule.Snap && SnapModule.IsRunning) SnapModule.Host.History.Clear();
        else if (module == ActivityModule.Write && WriteModule.IsRunning) WriteModule.History.Clear();
    }

    /// <summary>
    /// The whole stored history of the module, unaffected by any search or by Load's max.
    /// </summary>
    public static int Count(ActivityModule module) => module switch
    {
        ActivityModule.Flow when FlowModule.IsRunning => FlowModule.Host.History.Snapshot().Count,
        ActivityModule.Snap when SnapModule.IsRunning => SnapModule.Host.History.Snapshot().Count,
        ActivityModule.Write when WriteModule.IsRunning => WriteModule.History.Snapshot().Count,
        _ => 0,
    };
    /// <summary>
    /// An empty text counts as a failed dictation. AiText is appended as it is, so it carries its
    /// own separator.
    /// </summary>
    private static ActivityItem FromFlow(Flow.Core.History.HistoryEntry e) => new()
    {
        Module = ActivityModule.Flow, Id = e.Id, Timestamp = e.Timestamp, Text = e.Text,
        Title = string.IsNullOrEmpty(e.ProfileName) ? "Dictation" : e.ProfileName,
        Details = $"{e.AudioSeconds:0.#} s audio · speech {e.TranscribeMs} ms{e.AiText}",
        Failed = string.IsNullOrEmpty(e.Text),
        RawTranscript = e.RawTranscript,
        Message = e.Message,
    };
    /// <summary>
    /// Write keeps its input as RawTranscript, which RawLabel then calls "Original text".
    /// </summary>
    private static ActivityItem FromWrite(Write.Core.WriteHistoryEntry e) => new()
    {
        Module = ActivityModule.Write, Id = e.Id, Timestamp = e.Timestamp, Text = e.Result,
        Title = e.ActionName,
        Details = $"{e.Model} · {e.DurationMs / 1000.0:0.0} s",
        Failed = e.Failed,
        RawTranscript = e.Original,
    };
    /// <summary>
    /// What Snap read off a screenshot or let you type about one, with the picture's file beside it.
    /// Double click for the full text.
    /// </summary>
    private static ActivityItem FromSnap(Snap.Core.History.HistoryEntry e, string imagePath) => new()
    {
        Module = ActivityModule.Snap, Id = e.Id, Timestamp = e.Timestamp, Text = e.Text,
        Title = e.ActionLabel,
        Details = $"{e.Engine} · {e.DurationMs / 1000.0:0.0} s",
        Failed = e.Failed,
        ImagePath = imagePath,
    };
}
