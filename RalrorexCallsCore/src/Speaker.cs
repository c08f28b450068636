namespace Ralrorex.Calls.Core;

/// <summary>Who said a line: the other side of the call, or the user.</summary>
public enum Speaker { Them, Me }
