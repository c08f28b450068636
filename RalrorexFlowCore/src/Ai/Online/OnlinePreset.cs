namespace Ralrorex.Flow.Core.Ai.Online;

using System.Collections.Generic;

/// <summary>
/// A provider the user can pick from a list instead of typing a URL from memory.
/// </summary>
/// <remarks>
/// A preset fills the fields and stops there: the model list is left for the user to complete from
/// the provider's own page, because every provider names models differently. Local servers are
/// included so the same dialog covers them without a second concept.
/// </remarks>
public sealed record OnlinePreset(string Name, OnlineApiKind Kind, string BaseUrl, string KeyPage, bool NeedsKey, string Hint)
{
    /// <summary>Providers offered out of the box.</summary>
    public static IReadOnlyList<OnlinePreset> All { get; } =
    [
        new("OpenAI", OnlineApiKind.OpenAi, "https://api.openai.com/v1", "https://platform.openai.com/api-keys", true, "GPT models"),
        new("Google Gemini", OnlineApiKind.OpenAi, "https://generativelanguage.googleapis.com/v1beta/openai", "https://aistudio.google.com/apikey", true, "Gemini models; a free tier is available"),
        new("Anthropic", OnlineApiKind.Anthropic, "https://api.anthropic.com/v1", "https://console.anthropic.com/settings/keys", true, "Claude models"),
        new("OpenRouter", OnlineApiKind.OpenAi, "https://openrouter.ai/api/v1", "https://openrouter.ai/keys", true, "hundreds of models with one key"),
        new("Groq", OnlineApiKind.OpenAi, "https://api.groq.com/openai/v1", "https://console.groq.com/keys", true, "very fast open models"),
        new("DeepSeek", OnlineApiKind.OpenAi, "https://api.deepseek.com/v1", "https://platform.deepseek.com/api_keys", true, "DeepSeek models"),
        new("Mistral", OnlineApiKind.OpenAi, "https://api.mistral.ai/v1", "https://console.mistral.ai/api-keys", true, "Mistral models"),
        new("xAI", OnlineApiKind.OpenAi, "https://api.x.ai/v1", "https://console.x.ai", true, "Grok models"),
        new("Together AI", OnlineApiKind.OpenAi, "https://api.together.xyz/v1", "https://api.together.ai/settings/api-keys", true, "open models"),
        new("Ollama (this or another PC)", OnlineApiKind.OpenAi, "http://localhost:11434/v1", string.Empty, false, "no key needed"),
        new("LM Studio", OnlineApiKind.OpenAi, "http://localhost:1234/v1", string.Empty, false, "no key needed"),
        new("Other (OpenAI-compatible)", OnlineApiKind.OpenAi, "https://", string.Empty, false, "any server with the OpenAI chat API"),
    ];
}
