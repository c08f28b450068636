using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralrorex.X.Core;

/// <summary>
/// Chromium's native-messaging framing: each message is a 4-byte little-endian length and then
/// that many bytes of UTF-8 JSON. The same framing runs over the relay's pipe.
/// </summary>
public static class NativeMessaging
{
    /// <summary>The browser refuses a message from the host above 1 MB.</summary>
    public const int MaxToBrowser = 1024 * 1024;

    /// <summary>The browser sends at most 64 MB; a larger length is a broken frame.</summary>
    public const int MaxFromBrowser = 64 * 1024 * 1024;

    /// <summary>The next message, or null when the stream ended before one began.</summary>
    public static async Task<JsonObject?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        var got = await stream.ReadAtLeastAsync(header, 4, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (got == 0) return null;
        if (got < 4) throw new InvalidDataException("The message header was cut off.");

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 2 or > MaxFromBrowser) throw new InvalidDataException($"A message of {length} bytes is not a valid frame.");

        var body = new byte[length];
        if (await stream.ReadAtLeastAsync(body, length, throwOnEndOfStream: false, ct).ConfigureAwait(false) < length)
            throw new InvalidDataException("The message was cut off.");

        return JsonNode.Parse(body) as JsonObject ?? throw new JsonException("A message must be a JSON object.");
    }

    /// <summary>Writes one message as a single frame; a message over 1 MB is refused before anything is written.</summary>
    public static async Task WriteAsync(Stream stream, JsonObject message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        if (body.Length > MaxToBrowser) throw new InvalidDataException($"A message of {body.Length} bytes is over the browser's 1 MB limit.");

        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
