using Ralrorex.Shared;

namespace Ralrorex.Shell;

/// <summary>Asks the release feed for the latest version: the releases page's "latest" link points at its tag.</summary>
internal static class UpdateChecker
{
    /// <summary>The newer version, or null when this one is current or the feed could not be read.</summary>
    public static async Task<string?> CheckAsync()
    {
        try
        {
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await http.GetAsync(AppInfo.ReleasesUrl + "/latest");
            var tag = response.Headers.Location?.OriginalString.Split('/').LastOrDefault()?.TrimStart('v', 'V');
            if (tag is null || !Version.TryParse(tag, out var latest)
                || !Version.TryParse(AppInfo.Version.Split('+')[0], out var current)) return null;
            return latest > current ? tag : null;
        }
        catch (Exception e)
        {
            Log.Warn("Checking for an update failed", e);
            return null;
        }
    }
}
