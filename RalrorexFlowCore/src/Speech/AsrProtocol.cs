/*
 * Write and Read frame each message; ReadSamples reads the audio frame that follows a "run"
 * request. Serve reads requests one at a time, dispatches on "op" and answers every request with
 * exactly one message. One backend is kept across the loop, so "load" must come before "run".
 * Check is for the caller's side: it turns a missing answer or a failed one into an exception.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// The wire talk between the app and the speech process: a 4-byte length, then that many bytes of
/// UTF-8 JSON, and for requests that carry audio, the samples packed as floats after another
/// length prefix. Shared so the two ends cannot drift apart.
/// </summary>
public static class AsrProtocol
{
	public static void Write(Stream stream, JsonObject message, float[]? samples = null)
	{
		var json = System.Text.Encoding.UTF8.GetBytes(message.ToJsonString());
		Span<byte> length = stackalloc byte[4];
		// The length is written in the machine's byte order, and BitConverter reads it the same
		// way, so both ends must share that order.
		BitConverter.TryWriteBytes(length, json.Length);
		stream.Write(length);
		stream.Write(json);
		if (samples is not null)
		{
			BitConverter.TryWriteBytes(length, samples.Length);
			stream.Write(length);
			stream.Write(System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples.AsSpan()));
		}
		stream.Flush();
	}

	public static JsonObject? Read(Stream stream)
	{
		var lengthBytes = ReadExactly(stream, 4);
		if (lengthBytes is null) return null;
		var length = BitConverter.ToInt32(lengthBytes);
		// Zero or negative lengths and anything over 16,000,000 bytes are rejected before any
		// buffer is allocated.
		if (length is <= 0 or > 16_000_000) throw new System.IO.InvalidDataException("Bad message length.");
		var json = ReadExactly(stream, length) ?? throw new EndOfStreamException();
		return JsonNode.Parse(json) as JsonObject ?? throw new System.IO.InvalidDataException("Bad message.");
	}

	public static float[] ReadSamples(Stream stream)
	{
		var lengthBytes = ReadExactly(stream, 4) ?? throw new EndOfStreamException();
		var count = BitConverter.ToInt32(lengthBytes);
		// The cap is 28,800,000 samples. At 4 bytes each that is 115,200,000 bytes, so count * 4
		// cannot overflow an int.
		if (count is < 0 or > 480_000 * 60) throw new System.IO.InvalidDataException("Bad audio length.");
		var bytes = ReadExactly(stream, count * 4) ?? throw new EndOfStreamException();
		var samples = new float[count];
		// Copies the raw bytes straight into the float array, which reverses MemoryMarshal.AsBytes
		// on the writing side.
		Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
		return samples;
	}

	/// <summary>
	/// The speech process's whole loop: answers each request until "quit" or the end of the input.
	/// </summary>
	public static void Serve(Stream input, Stream output, Func<IAsrBackend> createBackend)
	{
		IAsrBackend? backend = null;
		try
		{
			while (true)
			{
				var request = Read(input);
				// A clean end of input, with no byte of a new length read, ends the loop, and
				// finally then disposes the backend.
				if (request is null) return;
				var op = request["op"]?.GetValue<string>();
				try
				{
					switch (op)
					{
						case "load":
							// The old backend is disposed before the new one is created, so only
							// one model is held at a time.
							backend?.Dispose();
							backend = createBackend();
							var device = backend.Load(request["model"]!.GetValue<string>());
							Write(output, new JsonObject { ["ok"] = true, ["device"] = device });
							break;

						case "run":
							// The samples are read before the backend check so the stream stays
							// aligned even when this request fails.
							var samples = ReadSamples(input);
							if (backend is null) throw new InvalidOperationException("No model is loaded.");
							var vocabulary = (request["vocabulary"] as JsonArray)?.Select(v => v!.GetValue<string>()).ToList() ?? [];
							var clock = System.Diagnostics.Stopwatch.StartNew();
							var (text, language) = backend.Run(samples,
								request["language"]?.GetValue<string>(), vocabulary,
								request["prompt"]?.GetValue<string>());
							Write(output, new JsonObject
							{
								["ok"] = true,
								["text"] = text,
								["language"] = language,
								["ms"] = clock.ElapsedMilliseconds,
							});
							break;

						case "quit":
							Write(output, new JsonObject { ["ok"] = true });
							return;

						default:
							Write(output, new JsonObject { ["ok"] = false, ["error"] = $"Unknown request \"{op}\"." });
							break;
					}
				}
				catch (Exception ex) when (ex is not (EndOfStreamException or IOException))
				{
					// Any failure other than end of stream or an IO error becomes an error answer,
					// and the loop reads the next request. Stream failures leave Serve instead.
					Write(output, new JsonObject { ["ok"] = false, ["error"] = ex.Message });
				}
			}
		}
		finally
		{
			backend?.Dispose();
		}
	}

	public static JsonObject Check(JsonObject? answer)
	{
		if (answer is null) throw new IOException("The speech engine closed.");
		// A missing or false "ok" throws with the engine's error text, or with a generic one when
		// there is none.
		return answer["ok"]?.GetValue<bool>() != true
			? throw new InvalidOperationException(answer["error"]?.GetValue<string>() ?? "The speech engine failed.")
			: answer;
	}

	private static byte[]? ReadExactly(Stream stream, int count)
	{
		var buffer = new byte[count];
		var total = 0;
		while (total < count)
		{
			var read = stream.Read(buffer, total, count - total);
			// Hitting the end before any byte means a clean end and returns null. Hitting it
			// partway, for example 2 of 4 bytes, throws.
			if (read == 0)
				return total == 0 ? null : throw new EndOfStreamException();
			total += read;
		}
		return buffer;
	}
}
