using System.Windows.Media;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App.UI;

/// <summary>An action as the palette shows it — named, because tuples mislabel combo-box items.</summary>
internal sealed record PaletteItem(WriteAction Action, string Shortcut, Brush IconBrush)
{
    /// <summary>
    /// Pass-throughs so bindings can read these values straight off the item.
    /// </summary>
    public string Icon => Action.Icon;

    public string Name => Action.Name;

    public string Hint => Action.Hint;
}
