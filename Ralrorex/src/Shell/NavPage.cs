using System.Windows.Controls;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Shell;

/// <summary>One feature of Ralrorex as the shell knows it.</summary>
/// <param name="Group">The group it is filed under.</param>
/// <param name="Title">The name it is shown with, in its own language — translated on the way out.</param>
/// <param name="Icon">The key of its icon.</param>
/// <param name="Keywords">Other spellings the search accepts for the feature.</param>
/// <param name="Create">Creates the feature's own page.</param>
/// <param name="Available">Whether the feature can be opened.</param>
internal sealed record NavPage(
    string Key,
    string Group,
    string Title,
    string Icon,
    string Keywords,
    Func<UserControl> Create,
    Func<bool> Available)
{
    /// <summary>Whether the page matches every word of the search.</summary>
    public bool Matches(string query) =>
        query.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(word =>
            Title.Contains(word, StringComparison.OrdinalIgnoreCase)
            || UiText.T(Title).Contains(word, StringComparison.OrdinalIgnoreCase)
            || UiText.T(Group).Contains(word, StringComparison.OrdinalIgnoreCase)
            || Group.Contains(word, StringComparison.OrdinalIgnoreCase)
            || Keywords.Contains(word, StringComparison.OrdinalIgnoreCase));
}
