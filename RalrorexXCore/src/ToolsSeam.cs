namespace Ralrorex.X.Core;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Tool delegates handed to LLM calls.</summary>
/// <remarks>Tools are lambdas over an injected search/read pair so the transport stays the app's concern.</remarks>
public sealed record WebTools(
    Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyDictionary<string, IReadOnlyList<SearchResult>>>> Search,
    Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyDictionary<string, string>>> Read,
    int MaxResearch = 50)
{
    /// <summary>No tools: a call without <see cref="WebTools"/> stays a plain conversation.</summary>
    public static WebTools None { get; } = new(null!, null!, 0);
}

/// <summary>One page as the agent reads it: plain text plus an element list keyed by the ref the model acts on.</summary>
public sealed record OpenedPage(
    string Url,
    string Title,
    string Text,
    IReadOnlyList<PageItem> Items);

/// <summary>The web made callable. Search/Open are the web as it stands; Act/Remember are drives (browser + self-note) that the app injects.</summary>
/// <remarks>A drive nobody handed us stays absent rather than broken.</remarks>
public sealed record AgentTools(
    Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyDictionary<string, IReadOnlyList<SearchResult>>>> Search,
    Func<IReadOnlyList<string>, CancellationToken, Task<IReadOnlyDictionary<string, OpenedPage>>> Open,
    Func<IReadOnlyList<BrowserAction>, CancellationToken, Task<BrowserState>>? Act = null,
    Func<string, CancellationToken, Task<bool>>? Remember = null)
{
    /// <summary>How the agent reaches the person. Absent = the tool isn't advertised.</summary>
    public Func<string, CancellationToken, Task<string>>? AskPerson { get; init; }
}

/// <summary>One browser drive step. Enter presses Return after Value in that ref's field (submit on entry).</summary>
public sealed record BrowserAction(
    string Kind,
    string? Ref = null,
    string? Value = null,
    bool Enter = false);

/// <summary>What submitting an action sequence did.</summary>
public sealed record BrowserResult(
    bool Ok,
    string? Note);
