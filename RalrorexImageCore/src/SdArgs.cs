using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ralrorex.Image.Core;

public static class SdArgs
{
    /// <summary>The command line for one run, with the model's own steps, guidance and sampler unless the
    /// request sets its steps. Reference pictures are passed on, a request without the GPU asks for the CPU
    /// backend, and when the preview file is given the run writes each step's preview to it.</summary>
    public static List<string> Build(string modelFolder, SdModel model, SdRequest request, string output, string? preview)
    {
        // Numbers are written invariantly so a local decimal comma never reaches the command line.
        var invariant = CultureInfo.InvariantCulture;
        // The count is clamped to between one and four pictures per run; steps come from the
        // request when set, else from the model.
        var command = new List<string>
        {
            "--diffusion-model", System.IO.Path.Combine(modelFolder, model.Diffusion),
            "--llm", System.IO.Path.Combine(modelFolder, model.TextEncoder),
            "--vae", System.IO.Path.Combine(modelFolder, model.Vae),
            "-p", request.Prompt.Trim(), "-W", request.Width.ToString(invariant), "-H", request.Height.ToString(invariant),
            "--steps", (request.Steps ?? model.Steps).ToString(invariant), "--cfg-scale", Number(model.Cfg),
            "--sampling-method", model.Sampler,
            "-s", request.Seed.ToString(invariant), "-b", Math.Clamp(request.Count, 1, 4).ToString(invariant), "-o", output,
        };

        foreach (var reference in request.References ?? [])
        {
            command.Add("-r");
            command.Add(reference);
        }
        if (!request.UseGpu)
        {
            command.Add("--backend");
            command.Add("cpu");
        }
        if (preview is not null)
            command.AddRange(["--preview", "proj", "--preview-path", preview, "--preview-interval", "1"]);
        return command;
    }

    /// <summary>
    /// At most three decimals and no trailing zeros, so 7.0 becomes "7" and 3.5 stays "3.5".
    /// </summary>
    internal static string Number(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>Where a run has got to, read off its progress line.</summary>
public static partial class SdProgress
{
    /// <summary>Step N of M; a bar that already holds a '#' is not counted.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\|(?<bar>[=>#\s]*)\|\s*(?<step>\d+)/(?<steps>\d+)\s*-")]
    private static partial System.Text.RegularExpressions.Regex Bar();

    public static bool TryParse(string line, out int step, out int steps)
    {
        step = steps = 0;
        var match = Bar().Match(line);
        // A bar holding '#' is refused here, and so is a line that does not match.
        if (!match.Success || match.Groups["bar"].Value.Contains('#'))
            return false;
        step = int.Parse(match.Groups["step"].Value, CultureInfo.InvariantCulture);
        steps = int.Parse(match.Groups["steps"].Value, CultureInfo.InvariantCulture);
        // A total of zero steps counts as unreadable, so callers can divide by steps.
        return steps > 0;
    }
}

/// <summary>Finds the build to download: the newest published release, its Vulkan build for Windows.</summary>
public static class SdRelease
{
    public const string LatestApi = "https://api.github.com/repos/leejet/stable-diffusion.cpp/releases/latest";

    /// <summary>The publisher's own Vulkan build for 64-bit Windows, in any release.
    /// Returned as version, address of the file and its size, nothing when no such file is listed.</summary>
    public static (string Version, string Url, long Size)? PickWindows(string releaseJson)
    {
        using var document = System.Text.Json.JsonDocument.Parse(releaseJson);
        var root = document.RootElement;
        // A missing or null tag becomes an empty version rather than failing.
        var version = root.TryGetProperty("tag_name", out var tag) ? tag.GetString() ?? "" : "";
        if (!root.TryGetProperty("assets", out var assets) || assets.ValueKind != System.Text.Json.JsonValueKind.Array)
            return null;
        foreach (var asset in assets.EnumerateArray())
        {
            var name = asset.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
            // The first asset whose name ends this way wins, compared without regard to case.
            if (name.EndsWith("-bin-win-vulkan-x64.zip", StringComparison.OrdinalIgnoreCase)
                && asset.TryGetProperty("browser_download_url", out var url))
                return (version, url.GetString() ?? "", asset.TryGetProperty("size", out var size) ? size.GetInt64() : 0);
        }
        return null;
    }
}
