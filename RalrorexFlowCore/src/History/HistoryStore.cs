using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.History;

/// <summary>
/// The dictation history, newest first, kept in one JSON file. Safe to use from any thread;
/// <see cref="JsonHistory{T}.Changed"/> fires on the thread that made the change.
/// </summary>
public sealed class HistoryStore(AppPaths paths) : JsonHistory<HistoryEntry>(paths.HistoryFile, e => e.Id, "history");
