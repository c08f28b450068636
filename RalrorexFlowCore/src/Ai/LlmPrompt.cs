using System.Text.Json.Nodes;
using Ralrorex.Flow.Core.Speech;

namespace Ralrorex.Flow.Core.Ai;

/// <summary>One message in a chat-completions style prompt.</summary>
public sealed record LlmMessage(string Role, string Content);

/// <summary>Chat-completions style request.</summary>
public sealed record LlmPrompt(IReadOnlyList<LlmMessage> Messages, int MaxTokens, double Temperature = 0.2);

/// <summary>A function/tool the model may call.</summary>
public sealed record ToolSpec(string Name, string Description, JsonObject Parameters);

/// <summary>A tool invocation proposed by the model.</summary>
public sealed record ToolCall(string Name, JsonObject Arguments);

/// <summary>One model turn: optional assistant text plus zero or more tool invocations.</summary>
public sealed record ToolTurn(string Text, IReadOnlyList<ToolCall> Calls);

/// <summary>
/// A transcript-cleanup request (post-processing).
/// </summary>
public sealed record CleanupRequest(
    string Transcript,
    string SourceLanguage,
    string TargetLanguage,
    ArabicDialect Dialect,
    ArabicOutputStyle ArabicStyle,
    IReadOnlyCollection<string> Vocabulary,
    double Temperature);
