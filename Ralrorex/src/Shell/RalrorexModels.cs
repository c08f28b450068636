using Ralrorex.Flow.Core.Ai;
using Ralrorex.Flow.Core.Ai.Online;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Models;
using Ralrorex.Shell.Online;
using System.IO;
using System.Windows.Controls;

namespace Ralrorex.Shell;

/// <summary>The local model library, created wherever Ralrorex keeps its models.</summary>
internal static class RalrorexModels
{
    /// <summary>The library in Ralrorex's data folder.</summary>
    public static ModelLibrary Library() => new(RalrorexApp.Paths.ModelsDir);

    /// <summary>
    /// Adds a model that is already on this computer to the library, so it shows
    /// up (and can be used) in every model page. Models inside Ralrorex's own folder
    /// don't need entries.
    /// </summary>
    public static void Remember(string path, LibraryModelKind kind, string? projector = null)
    {
        try
        {
            // A plain prefix test: a sibling folder whose name starts with the models folder's
            // path also counts as inside.
            if (File.Exists(path) && !path.StartsWith(RalrorexApp.Paths.ModelsDir, StringComparison.OrdinalIgnoreCase))
                Library().Add(path, kind, projectorPath: projector);
        }
        catch (Exception ex)
        {
            Log.Warn("Adding the model to the library failed", ex);
        }
    }
}
