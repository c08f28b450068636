/*
 * Builds one JSON request body per call from an LlmPrompt and sends it through SendAsync with the
 * provider's auth headers. CompleteAsync reads a streamed server-sent-event reply,
 * CompleteWithToolsAsync reads one JSON reply, and ListModelsAsync reuses SendAsync with a GET to
 * /models. Every difference between the two wire formats turns on IsAnthropic, which picks the
 * endpoint, headers, body layout and how text and tool calls are read back. Failed statuses become
 * exceptions carrying the provider's own error message before any reply parsing. The HttpClient is
 * disposed only when this instance created it.
 */
namespace Ralrorex.Flow.Core.Ai.Online;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Talks to one model of one provider, over the provider's wire protocol: the OpenAI chat
/// completions API (which OpenAI-compatible servers such as Ollama, LM Studio and llama.cpp speak
/// too) or Anthropic's messages API. Answers are streamed (server-sent events); pictures go with
/// the last user message. Local servers take no key.
/// </summary>
public sealed class OnlineClient : IStreamingTextProcessor, IImageTextProcessor, IToolCallingProcessor, IDisposable
{
    /// <summary>
    /// Sent as the anthropic-version header on every Anthropic request; other providers never get
    /// it.
    /// </summary>
    private const string AnthropicVersion = "2023-06-01";

    private readonly OnlineProvider _provider;
    private readonly string _modelId;
    private readonly string? _apiKey;
    private readonly TimeSpan _timeout;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor made _http itself, so Dispose leaves a caller's client alone.
    /// </summary>
    private readonly bool _ownsHttp;

    /// <param name="http">A client to send with; null makes one of its own.</param>
    public OnlineClient(OnlineProvider provider, string modelId, string? apiKey, TimeSpan timeout, HttpClient? http = null)
    {
        _provider = provider;
        _modelId = modelId;
        // Blank or whitespace keys become null, so SendAsync adds no key header at all.
        _apiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey;
        _timeout = timeout;
        _ownsHttp = http is null;
        // The timeout is applied only to a client made here; a passed-in client keeps its own
        // Timeout, while _timeout still feeds the TimeoutException message.
        _http = http ?? new HttpClient { Timeout = timeout };
    }

    /// <summary>"Provider · model", for the pickers and the answer's label.</summary>
    public string Name => _provider.Name + " · " + _modelId;

    public string Status => "Online: " + Name;

    public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct) => CompleteAsync(prompt, null, null, ct);

    public Task<string> CompleteAsync(LlmPrompt prompt, Action<string> onPiece, CancellationToken ct) => CompleteAsync(prompt, null, onPiece, ct);

    /// <summary>Streams the answer to <paramref name="prompt"/>, with <paramref name="images"/> attached, passing each piece to <paramref name="onPiece"/>; returns the whole answer.</summary>
    public async Task<string> CompleteAsync(LlmPrompt prompt, IReadOnlyList<byte[]>? images, Action<string>? onPiece, CancellationToken ct)
    {
        var body = Body(prompt, images);
        // Only this path sets the flag; CompleteWithToolsAsync leaves it out and reads one JSON
        // body.
        body["stream"] = true;
        using var response = await SendAsync(HttpMethod.Post, Endpoint, body, ct).ConfigureAwait(false);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), Encoding.UTF8);

        var answer = new StringBuilder();
        while (await reader.ReadLineAsync(ct).ConfigureAwait(false) is { } line)
        {
            // Only data lines carry JSON; event, blank and other lines are skipped.
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            // Drops the five-character prefix and surrounding spaces, so "data: {...}" leaves the
            // bare JSON.
            var data = line[5..].Trim();
            // OpenAI-style streams end with [DONE]; others just end, and the loop stops when
            // ReadLineAsync returns null.
            if (data == "[DONE]") break;
            if (JsonNode.Parse(data) is not JsonObject chunk) continue;
            // An error can arrive inside a stream that began with a success status; it is thrown,
            // and text gathered so far is lost.
            if (chunk["error"] is { } error)
                throw new HttpRequestException(_provider.Name + ": " + (error["message"]?.ToString() ?? error.ToString()));

            // Anthropic carries text only in content_block_delta events, other event types give
            // null here; OpenAI-style chunks carry it in choices[0].delta.content, which is empty
            // on role-only and closing chunks.
            var piece = IsAnthropic
                ? chunk["type"]?.ToString() == "content_block_delta" ? chunk["delta"]?["text"]?.ToString() : null
                : chunk["choices"]?[0]?["delta"]?["content"]?.ToString();
            if (string.IsNullOrEmpty(piece)) continue;
            answer.Append(piece);
            onPiece?.Invoke(piece);
        }
        return answer.ToString();
    }

    /// <summary>One turn with <paramref name="tools"/> offered; throws NotSupportedException when the model takes no tools.</summary>
    public async Task<ToolTurn> CompleteWithToolsAsync(LlmPrompt prompt, IReadOnlyList<ToolSpec> tools, IReadOnlyList<byte[]>? images, CancellationToken ct)
    {
        var body = Body(prompt, images);
        // Parameters is deep-cloned because a JsonNode can have only one parent, so attaching the
        // spec's own node to a new body would throw.
        body["tools"] = new JsonArray(tools.Select(t => (JsonNode)(IsAnthropic
            ? new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["input_schema"] = t.Parameters.DeepClone() }
            : new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject { ["name"] = t.Name, ["description"] = t.Description, ["parameters"] = t.Parameters.DeepClone() },
            })).ToArray());

        // toolsOffered lets SendAsync turn a 400 that mentions tools into NotSupportedException.
        using var response = await SendAsync(HttpMethod.Post, Endpoint, body, ct, toolsOffered: true).ConfigureAwait(false);
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false))!;
        var calls = new List<ToolCall>();
        var text = new StringBuilder();
        if (IsAnthropic)
        {
            // Text blocks are joined in order; each tool_use block becomes one ToolCall, with a
            // missing input giving an empty object.
            foreach (var block in answer["content"]?.AsArray() ?? [])
            {
                if (block?["type"]?.ToString() == "text") text.Append(block["text"]);
                else if (block?["type"]?.ToString() == "tool_use")
                    calls.Add(new ToolCall(block["name"]!.ToString(), block["input"]?.DeepClone() as JsonObject ?? []));
            }
        }
        else
        {
            // Only the first choice is read; its content is null when the model only calls tools,
            // and appending null adds nothing.
            var message = answer["choices"]?[0]?["message"];
            text.Append(message?["content"]?.ToString());
            foreach (var call in message?["tool_calls"]?.AsArray() ?? [])
            {
                var function = call?["function"];
                var arguments = function?["arguments"];
                // Arguments come as a JSON text from OpenAI and as an object from some compatible servers.
                var parsed = arguments is JsonValue v && v.TryGetValue<string>(out var json)
                    ? JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json) as JsonObject
                    : arguments?.DeepClone() as JsonObject;
                // Missing, non-object or blank-string arguments all end as an empty object, and a
                // missing name as an empty string.
                calls.Add(new ToolCall(function?["name"]?.ToString() ?? string.Empty, parsed ?? []));
            }
        }
        return new ToolTurn(text.ToString(), calls);
    }

    /// <summary>The model ids the provider lists, sorted.</summary>
    public static async Task<IReadOnlyList<string>> ListModelsAsync(OnlineProvider provider, string? apiKey, CancellationToken ct)
    {
        // An empty model id does no harm since the GET sends no body; this client owns its
        // HttpClient and disposes it.
        using var client = new OnlineClient(provider, string.Empty, apiKey, TimeSpan.FromSeconds(30));
        using var response = await client.SendAsync(HttpMethod.Get, "/models", null, ct).ConfigureAwait(false);
        var list = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // Reads the {data:[{id}]} list; entries without an id are dropped, and case is ignored
        // when sorting.
        return (list?["data"]?.AsArray() ?? [])
            .Select(m => m?["id"]?.ToString())
            .OfType<string>()
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }

    private bool IsAnthropic => _provider.Kind == OnlineApiKind.Anthropic;

    /// <summary>
    /// SendAsync appends this to BaseUrl after trimming one trailing slash, so ".../v1/" gives
    /// ".../v1/chat/completions".
    /// </summary>
    private string Endpoint => IsAnthropic ? "/messages" : "/chat/completions";

    /// <summary>The request body without the stream flag: Anthropic takes the system text apart and needs max_tokens.</summary>
    private JsonObject Body(LlmPrompt prompt, IReadOnlyList<byte[]>? images)
    {
        var messages = new JsonArray();
        var system = new List<string>();
        // With no user message the default tuple gives index 0, so images go to the first message,
        // or are dropped when that is an Anthropic system message.
        var lastUser = prompt.Messages.Select((m, i) => (m, i)).LastOrDefault(p => p.m.Role == "user").i;
        for (var i = 0; i < prompt.Messages.Count; i++)
        {
            var message = prompt.Messages[i];
            // Anthropic takes system text as a top-level field, so it is gathered and joined with
            // blank lines at the end; other APIs keep it as a message.
            if (IsAnthropic && message.Role == "system")
            {
                system.Add(message.Content);
                continue;
            }
            JsonNode content = message.Content;
            // Images turn the string content into a parts array: every image first, then the text
            // as the last part.
            if (i == lastUser && images is { Count: > 0 })
            {
                var parts = new JsonArray();
                foreach (var image in images)
                {
                    var mime = MimeOf(image);
                    parts.Add(IsAnthropic
                        ? new JsonObject { ["type"] = "image", ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = mime, ["data"] = Convert.ToBase64String(image) } }
                        : new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = $"data:{mime};base64,{Convert.ToBase64String(image)}" } });
                }
                parts.Add(new JsonObject { ["type"] = "text", ["text"] = message.Content });
                content = parts;
            }
            messages.Add(new JsonObject { ["role"] = message.Role, ["content"] = content });
        }

        // max_tokens and temperature go to both providers; the callers add the stream flag or
        // tools afterwards.
        var body = new JsonObject
        {
            ["model"] = _modelId,
            ["messages"] = messages,
            ["max_tokens"] = prompt.MaxTokens,
            ["temperature"] = prompt.Temperature,
        };
        if (system.Count > 0) body["system"] = string.Join("\n\n", system);
        return body;
    }

    /// <summary>
    /// Anything not matching the first three signatures, an empty array included, is labelled
    /// image/png.
    /// </summary>
    private static string MimeOf(byte[] image) =>
        image is [0xFF, 0xD8, ..] ? "image/jpeg"
        : image is [(byte)'G', (byte)'I', (byte)'F', ..] ? "image/gif"
        : image is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] ? "image/webp"
        : "image/png";

    /// <summary>Sends a request with the provider's headers; a refused request throws with the provider's own message.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JsonObject? body, CancellationToken ct, bool toolsOffered = false)
    {
        using var request = new HttpRequestMessage(method, _provider.BaseUrl.TrimEnd('/') + path);
        // A null body, as in the GET for models, sends no content or content type.
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        // Anthropic always gets the version header and takes its key in x-api-key; others get a
        // Bearer header only when a key is set.
        if (IsAnthropic)
        {
            request.Headers.Add("anthropic-version", AnthropicVersion);
            if (_apiKey is not null) request.Headers.Add("x-api-key", _apiKey);
        }
        else if (_apiKey is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once headers arrive, which lets CompleteAsync read the
            // stream as it comes.
            response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException; only when the caller's
            // token is not cancelled is it rethrown as TimeoutException, so a real cancellation
            // passes through.
            throw new TimeoutException($"{_provider.Name} did not answer within {_timeout.TotalSeconds:0} seconds.", ex);
        }
        // On success the caller owns the response and must dispose it; only failed responses are
        // disposed here.
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            string message;
            // A JSON body with an error object gives its message, or the whole error object when
            // that has none; other JSON and non-JSON bodies fall back to the raw text.
            try { message = JsonNode.Parse(text)?["error"] is { } e ? e["message"]?.ToString() ?? e.ToString() : text; }
            catch (System.Text.Json.JsonException) { message = text; }
            // A 401 whose error message is "bad key" becomes "<provider name> answered 401: bad
            // key".
            message = $"{_provider.Name} answered {(int)response.StatusCode}: {message.Trim()}";
            // A model that cannot take tools is refused with a 400 that says so.
            if (toolsOffered && (int)response.StatusCode == 400 && message.Contains("tool", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(message);
            // Any other refusal carries the status code on the exception.
            throw new HttpRequestException(message, null, response.StatusCode);
        }
    }
}
