/*
 * Keeps the user's dictionary entries and reads or writes them as one JSON file at the dictionary
 * path from AppPaths; VocabularyTerms yields enabled, trimmed written forms, deduplicated
 * case-insensitively so the first spelling seen wins.
 */
using System.Collections.ObjectModel;
using Ralrorex.Flow.Core.Infrastructure;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Dictionary;

/// <summary>
/// User-owned custom dictionary data.
/// </summary>
public sealed class DictionaryData
{
    /// <summary>
    /// VocabularyTerms is a deferred query over this collection, so changes to Entries show up on
    /// its next enumeration.
    /// </summary>
    public ObservableCollection<DictionaryEntry> Entries { get; set; } = [];

    /// <summary>
    /// Enabled dictionary terms, distinct and non-empty.
    /// </summary>
    public IEnumerable<string> VocabularyTerms =>
        Entries.Where(e => e.Enabled && !string.IsNullOrWhiteSpace(e.Written))
            .Select(e => e.Written.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The factory supplies an empty dictionary whenever LoadOrDefault falls back to a default.
    /// </summary>
    public static DictionaryData Load(AppPaths paths) =>
        JsonFile.LoadOrDefault(paths.DictionaryFile, () => new DictionaryData());

    public void Save(AppPaths paths) => JsonFile.Save(paths.DictionaryFile, this);
}
