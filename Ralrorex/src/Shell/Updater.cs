using System.Diagnostics;

namespace Ralrorex.Shell;

/// <summary>Downloads a release's installer and runs it; the installer closes and reopens Ralrorex.</summary>
internal static class Updater
{
    /// <summary>An update can be installed only where the running executable is known.</summary>
    public static bool CanInstall => Environment.ProcessPath is not null;

    /// <summary>Reports 0 to 100 while downloading; throws when the download or the start fails.</summary>
    public static async Task DownloadAndRunAsync(string version, IProgress<double> progress)
    {
        var url = $"{AppInfo.ReleasesUrl}/download/v{version}/Ralrorex-{version}-setup.exe";
        var file = Path.Combine(Path.GetTempPath(), $"Ralrorex-{version}-setup.exe");
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(file);
            var buffer = new byte[1 << 16];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                if (total > 0) progress.Report(done * 100.0 / total);
            }
        }
        progress.Report(100);
        Process.Start(new ProcessStartInfo(file, "/SILENT") { UseShellExecute = true });
    }
}
