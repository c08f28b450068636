namespace Ralrorex.X.Core;

// Actions — one step of the agent's text protocol:
// thought, searches, opens, answer, browser, remember, ask, plan, done.

public sealed record AgentActions(
    string Thought,
    IReadOnlyList<string> Searches,
    IReadOnlyList<string> Opens,
    bool Answer)
{
    /// <summary>
    /// Optional parts default to empty lists, so consumers need no null checks except for Ask.
    /// </summary>
    public IReadOnlyList<BrowserAction> Browser { get; init; } = [];
    public IReadOnlyList<string> Remember { get; init; } = [];
    public string? Ask { get; init; }
    public IReadOnlyList<string> Plan { get; init; } = []; // planning mode: ordered steps
    /// <summary>
    /// Indices point into Plan; an empty list means no step finished this turn.
    /// </summary>
    public IReadOnlyList<int> Done { get; init; } = [];     // indices of plan steps completed this step
}
