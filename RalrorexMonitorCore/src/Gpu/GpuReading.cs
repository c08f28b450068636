namespace Ralrorex.Monitor.Core.Gpu;

/// <summary>
/// The parsed identity of one GPU performance-counter instance, whose name is a series of
/// <c>field_value</c> pairs:
/// <c>pid_1234_luid_0x00000000_0x0000abcdef12_phys_0_eng_0_engtype_3d</c>.
/// </summary>
public readonly record struct GpuInstanceName(int Pid, long Luid, int Phys, int Engine, string EngineType)
{
    /// <summary>False for a name that isn't of the <c>pid_…</c> shape.</summary>
    public static bool TryParse(string text, out GpuInstanceName result)
    {
        // Every early return leaves result as default.
        result = default;
        if (string.IsNullOrEmpty(text) || !text.StartsWith("pid_", StringComparison.Ordinal))
            return false;

        string[] segments = text.Split('_');
        // pid · N · luid · 0x…(high) · 0x…(low) · phys · N [· eng · N · engtype · NAME…]
        if (segments.Length < 7 || segments[2] != "luid" || segments[5] != "phys")
            return false;
        // NumberStyles.None rejects signs and whitespace, so only plain digits are accepted.
        if (!int.TryParse(segments[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int pid))
            return false;

        // Luid is a 64-bit adapter identifier, emitted as two 32-bit hex words.
        if (!TryParseHex(segments[3], out ulong high) || !TryParseHex(segments[4], out ulong low))
            return false;
        if (!int.TryParse(segments[6], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int phys))
            return false;

        // When the eng and engtype part is absent, Engine is -1 and EngineType is an empty string.
        int engine = -1;
        string engineType = string.Empty;
        // A name whose engine part is malformed still parses, just without engine details, unless
        // the engine number itself fails to parse.
        if (segments.Length >= 11 && segments[7] == "eng" && segments[9] == "engtype")
        {
            if (!int.TryParse(segments[8], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out engine))
                return false;
            // The engine-type name may itself contain underscores — it's rejoined, not truncated.
            engineType = string.Join('_', segments, 10, segments.Length - 10);
        }

        // The low word is masked so that a value above 32 bits cannot spill into the high bits.
        // Example: high 0x1 and low 0x2 give 0x100000002.
        result = new GpuInstanceName(pid, ((long)high << 32) | ((long)low & 0xFFFFFFFFL), phys, engine, engineType);
        return true;
    }

    private static bool TryParseHex(string text, out ulong value)
    {
        value = 0;
        // The 0x prefix is required, and its case is ignored.
        return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
               && ulong.TryParse(text.AsSpan(2), System.Globalization.NumberStyles.HexNumber,
                   System.Globalization.CultureInfo.InvariantCulture, out value);
    }
}

/// <summary>One instance's GPU utilization.</summary>
public readonly record struct GpuEngineReading(GpuInstanceName Instance, double Utilization);

/// <summary>One instance's dedicated and shared VRAM, in bytes.</summary>
public readonly record struct GpuMemoryReading(GpuInstanceName Instance, long Dedicated, long Shared);
