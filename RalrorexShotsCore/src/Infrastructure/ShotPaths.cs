/*
 * Derives every on-disk location of the standalone install from one root folder: the settings and
 * library JSON files, plus thumbnail and log folders; EnsureCreated makes those folders exist.
 */
namespace Ralrorex.Shots.Core.Infrastructure;

/// <summary>
/// The standalone install's footprint.
/// </summary>
public sealed class ShotPaths
{
    public ShotPaths(string root) => Root = root;

    public static string StandaloneRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalrorexShot");

    public static string DefaultShotsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Ralrorex Shot");

    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string LibraryFile => Path.Combine(Root, "library.json");
    public string ThumbsDir => Path.Combine(Root, "thumbs");
    public string LogsDir => Path.Combine(Root, "logs");

    /// <summary>
    /// The "D" format yields 32 hex digits in 8-4-4-4-12 hyphenated groups, so each shot id maps to
    /// exactly one thumbnail name.
    /// </summary>
    public string ThumbFor(Guid id) => Path.Combine(ThumbsDir, id.ToString("D") + ".jpg");

    public void EnsureCreated()
    {
        // CreateDirectory also builds missing parent folders and does nothing when the folder
        // already exists, so repeated calls are harmless.
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ThumbsDir);
        Directory.CreateDirectory(LogsDir);
    }
}
