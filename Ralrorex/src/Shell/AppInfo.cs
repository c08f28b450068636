using System.Reflection;

namespace Ralrorex.Shell;

/// <summary>What this app is, so it is the same answer on the About page, in an update, and in a bug report.</summary>
internal static class AppInfo
{
    /// <summary>
    /// These are constants, so their values are compiled into every place that uses them and a
    /// change needs a rebuild.
    /// </summary>
    public const string Name = "Ralrorex";
    public const string Author = "Sam Sample";
    public const string AuthorUrl = "https://author.example";
    public const string SiteUrl = "https://ralrorex-pro.example/";
    public const string ReleasesUrl = "https://github.com/example-user/Ralrorex-pro/releases";

    /// <summary>The version from the project file - the file is the one place it is written down.</summary>
    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "1.22.2";
}
