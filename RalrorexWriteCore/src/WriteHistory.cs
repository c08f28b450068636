using Ralrorex.Shared;

namespace Ralrorex.Write.Core;

/// <summary>
/// The writing history, newest first, kept in one JSON file. Safe to use from any thread;
/// <see cref="JsonHistory{T}.Changed"/> fires on the thread that made the change.
/// </summary>
public sealed class WriteHistory(string file) : JsonHistory<WriteHistoryEntry>(file, e => e.Id, "writing history");
