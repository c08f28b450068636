namespace Ralrorex.Shared.Models;

/// <summary>
/// Downloads a model straight from its location on the web, without the user
/// having to visit the page and click save: a direct, resumable GET written to
/// a <c>.part</c> file that is renamed into place only once complete, so an
/// interrupted download is resumed rather than started over.
/// </summary>
public static class ModelDownload
{
    static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// The direct file address behind a model link, or <c>null</c> when the
    /// link cannot be reduced to one: a Hugging Face page
    /// (<c>.../blob/main/file.gguf</c>) becomes its <c>.../resolve/</c> twin,
    /// which serves the bytes rather than the page around them, and anything
    /// that does not end in a model file name is refused.
    /// </summary>
    public static string? DirectUrl(string link)
    {
        // Only absolute http and https links qualify. Anything else returns null.
        if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http"))
            return null;

        // Drop the query and fragment: tracking noise, and a blob link's
        // "?download=true" is satisfied by resolve/ anyway.
        var url = uri.GetLeftPart(UriPartial.Path);
        // Only these hosts are rewritten, and every "/blob/" segment in the path is replaced.
        if (uri.Host is "huggingface.co" or "hf.co" or "www.huggingface.co")
            url = url.Replace("/blob/", "/resolve/", StringComparison.Ordinal);

        var name = FileName(url);
        return name.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".bin", StringComparison.OrdinalIgnoreCase)
            ? url : null;
    }

    /// <summary>The file name the server considers the download's.</summary>
    public static string FileName(string url)
        => Uri.UnescapeDataString(url.TrimEnd('/').Split('/').Last());

    /// <summary>
    /// Fetches <paramref name="url"/> into <paramref name="folder"/>, reporting
    /// bytes for a progress bar and resuming a previous attempt when one left a
    /// partial file behind. Returns the finished file's path.
    /// </summary>
    public static async Task<string> DownloadAsync(
        string url, string folder, IProgress<(long Received, long Total)>? progress,
        CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        var target = Path.Combine(folder, FileName(url));
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // FileName unescapes the last URL segment, so a name can carry separators or "..".
        // Combined with folder, it could then resolve outside it, so the resolved parent must be
        // exactly the folder.
        if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(target)), root, StringComparison.Ordinal))
            throw new ArgumentException($"The download's file name does not fit in {folder}.", nameof(url));
        // Any file already at the target name counts as finished. Its size and content are not
        // checked, and the server is not contacted.
        if (File.Exists(target)) return target; // already here

        // A gigabyte won't fit in the heap as one array or string: it goes to
        // disk as it arrives, into a partial file that is renamed into place
        // only when complete, so an interrupted download resumes rather than
        // restarts and never masquerades as more of the model than it is.
        var part = target + ".part";
        var existing = File.Exists(part) ? new FileInfo(part).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0) request.Headers.Range = new(existing, null);

        Log.Info($"Downloading model {url} (resume at {existing} bytes)");
        // ResponseHeadersRead returns once the headers arrive, so the body streams to disk instead
        // of being buffered whole in memory.
        using var response = await Http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable
            && existing > 0)
        {
            // The partial is already the whole file: the server says so rather
            // than handing back "bytes 350-349/350".
            File.Move(part, target, overwrite: true);
            return target;
        }
        response.EnsureSuccessStatusCode();

        // A server that ignores Range answers in full; start the partial over.
        if (existing > 0 && response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            existing = 0;
        // With 300 bytes already on disk and a 206 whose Content-Length is 700, total is 1,000.
        // With no Content-Length, that header counts as 0.
        var total = existing + (response.Content.Headers.ContentLength ?? 0);

        await using (var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (var file = new FileStream(part,
            existing > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 1 << 20, FileOptions.Asynchronous))
        {
            var buffer = new byte[1 << 20];
            var received = existing;
            // MinValue makes the first chunk report straight away.
            var last = DateTime.MinValue;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // Report at most every 200 ms: far fewer events than chunks.
                if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(200))
                {
                    progress?.Report((received, total));
                    last = DateTime.UtcNow;
                }
            }
            // A final report so the bar ends on the true count even when the last chunk fell
            // inside the 200 ms window.
            progress?.Report((received, total));
        }

        var got = new FileInfo(part).Length;
        // The check is skipped when total is 0. On failure the .part file is kept, so the next
        // call sends a Range from its length.
        if (total > 0 && got != total)
            throw new IOException($"Download incomplete: got {got:N0} of {total:N0} bytes. Try again to resume.");

        File.Move(part, target, overwrite: true);
        Log.Info("Downloaded model " + Path.GetFileName(target));
        return target;
    }

    static HttpClient CreateClient()
    {
        // The default HttpClient timeout would abort any download running longer than it, whatever
        // its progress. Only the caller's token stops one.
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Ralrorex/1.1");
        return client;
    }
}
