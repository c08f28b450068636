namespace Ralrorex.X.Core;

/// <summary>Where a run stands: its stage (plan, find, search, read, write…), how far along, and what it is on.</summary>
public sealed record XProgress(string Stage, int Done, int Total, string? Detail = null);
