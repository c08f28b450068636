namespace Ralrorex.Shared.Models;

/// <summary>
/// Reads the GGUF header of a downloaded model: everything a chooser needs to
/// pick the right engine and a sensible context size, with no model runtime
/// loaded.
/// </summary>
/// <remarks>
/// GGUF is the format LLM files are packaged in, and its header is a flat list
/// of key/value pairs. A file that yields nothing here is not a readable GGUF,
/// such as .safetensors or PyTorch checkpoints.
/// </remarks>
public sealed record GgufInfo(string? Architecture, string? Name,
    bool IsProjector, int? ContextLength)
{
    const uint Magic = 0x46554747; // "GGUF"

    /// <summary>The model's header, or <c>null</c> if the file is not a readable GGUF.</summary>
    public static GgufInfo? TryRead(string path)
    {
        // An EndOfStreamException is an IOException, so a file cut off mid-header also yields null
        // rather than throwing.
        try
        {
            // ReadWrite sharing lets the header be read while another handle still has the file
            // open for writing.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, 1 << 16);
            return Read(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or InvalidDataException)
        {
            return null;
        }
    }

    public static GgufInfo? Read(Stream stream)
    {
        // leaveOpen keeps disposing the reader from closing the caller's stream.
        using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        if (reader.ReadUInt32() != Magic) return null;

        var version = reader.ReadUInt32();
        if (version < 2) return null; // v1 predates the counts we read
        reader.ReadUInt64();          // tensor count: size is not what we need here
        var kv = reader.ReadUInt64();

        string? architecture = null, name = null, type = null;
        int? context = null;
        for (ulong i = 0; i < kv && i < 4096; i++) // a sanity bound against a corrupt count
        {
            var key = ReadString(reader);
            // The scan stops at the first tokenizer key. Any key stored after it, a context length
            // included, is never read.
            if (key.StartsWith("tokenizer.", StringComparison.Ordinal))
                break; // general.* all sit before the vocabulary
            // Every value must be read in full, even for unwanted keys. The next key starts only
            // after it, and its size depends on its type.
            var valueType = reader.ReadUInt32();
            var value = ReadValue(reader, valueType);
            switch (key)
            {
                case "general.architecture": architecture = value as string; break;
                case "general.name": name = value as string; break;
                case "general.type": type = value as string; break;
                default:
                    // Any key ending in ".context_length" counts, whatever its prefix, and a later
                    // match overwrites an earlier one. Numbers are capped at int.MaxValue, so a
                    // UInt64 of 5,000,000,000 gives 2,147,483,647.
                    if (key.EndsWith(".context_length", StringComparison.Ordinal) && value is not string
                        && value is not null)
                        context = (int)Math.Min(int.MaxValue, Convert.ToInt64(value));
                    break;
            }
        }

        // A file is a projector when either marker is present: its general.type or its
        // architecture.
        var isProjector = type == "mmproj" || architecture == "clip";
        return new GgufInfo(architecture, name, isProjector, context);
    }

    static string ReadString(BinaryReader reader)
    {
        var length = reader.ReadUInt64();
        // Capped at 1,048,576 bytes before the cast to int. A corrupt length then cannot request a
        // huge buffer or wrap negative.
        if (length > 1 << 20) throw new InvalidDataException("GGUF string too long");
        return System.Text.Encoding.UTF8.GetString(reader.ReadBytes((int)length));
    }

    /// <summary>
    /// Reads one value. Arrays are length-prefixed rather than terminated, so
    /// they cannot be skipped without knowing their element type.
    /// </summary>
    static object? ReadValue(BinaryReader reader, uint type) => type switch
    {
        0 => reader.ReadByte(),
        1 => reader.ReadSByte(),
        2 => reader.ReadUInt16(),
        3 => reader.ReadInt16(),
        4 => reader.ReadUInt32(),
        5 => reader.ReadInt32(),
        6 => reader.ReadSingle(),
        7 => reader.ReadBoolean(),
        8 => ReadString(reader),
        9 => SkipArray(reader), // element type, count, values
        10 => reader.ReadUInt64(),
        11 => reader.ReadInt64(),
        12 => reader.ReadDouble(),
        _ => throw new InvalidDataException($"Unknown GGUF value type {type}"),
    };

    static object? SkipArray(BinaryReader reader)
    {
        var elementType = reader.ReadUInt32();
        var count = reader.ReadUInt64();
        // Ten million elements at most. A corrupt count fails here instead of reading through the
        // rest of the file.
        if (count > 10_000_000) throw new InvalidDataException("GGUF array too long");
        // Elements go back through ReadValue and are discarded, so arrays nested inside arrays are
        // skipped too.
        for (ulong i = 0; i < count; i++) ReadValue(reader, elementType);
        return null;
    }
}

/// <summary>One model the library offers, whether or not the file is on disk.</summary>
public sealed class LibraryModel
{
    /// <summary>Where the file is, or where it would be downloaded to.</summary>
    public string Path { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;
    public LibraryModelKind Kind { get; set; }

    /// <summary>
    /// For a vision model, its image projector (the "mmproj" file): without it
    /// the model still speaks text and sees nothing.
    /// </summary>
    public string? ProjectorPath { get; set; }

    /// <summary>Where to fetch <see cref="Path"/>, when it is absent from disk.</summary>
    public string? SourceUrl { get; set; }

    public DateTime AddedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Whether the user added this one by hand rather than from the catalog.</summary>
    public bool UserAdded { get; set; }

    /// <summary>
    /// A vision model counts as present only with its projector as well. A null ProjectorPath
    /// counts as absent.
    /// </summary>
    public bool Exists => File.Exists(Path) && (Kind != LibraryModelKind.Vision || File.Exists(ProjectorPath));

    // Combined size of the model and, for a vision model, its projector.
    public long SizeBytes => FileSizeBytes(Path) + (Kind == LibraryModelKind.Vision ? FileSizeBytes(ProjectorPath) : 0);

    /// <summary>
    /// Decimal units: 1,500,000,000 bytes reads "1.5 GB" and 250,000,000 reads "250 MB". An
    /// existing but empty file also reads "missing".
    /// </summary>
    public string SizeText => SizeBytes is 0 ? "missing"
        : SizeBytes >= 1_000_000_000 ? $"{SizeBytes / 1e9:0.0} GB"
        : $"{SizeBytes / 1e6:0} MB";

    /// <summary>Speech, vision or text, for its badge.</summary>
    public string KindText => Kind switch
    {
        LibraryModelKind.Speech => "Speech",
        LibraryModelKind.Vision => "Vision + text",
        _ => "Text",
    };

    /// <summary>
    /// Whether this model serves a user's choice: a vision model is also a
    /// text model.
    /// </summary>
    public bool Serves(LibraryModelKind wanted) =>
        Kind == wanted || (wanted == LibraryModelKind.Text && Kind == LibraryModelKind.Vision);

    /// <summary>
    /// A null or absent path counts as 0 bytes. A vision model missing its projector then still
    /// reports the model's own size.
    /// </summary>
    internal static long FileSizeBytes(string? p) => p is not null && File.Exists(p) ? new FileInfo(p).Length : 0;
}
