/*
 * The settings of one picture request, read by SdArgs.Build.
 */
using System.Collections.Generic;

namespace Ralrorex.Image.Core;

public sealed record SdRequest(string Prompt, int Width, int Height, long Seed = -1, int Count = 1,
    IReadOnlyList<string>? References = null, bool UseGpu = true, int? Steps = null);
