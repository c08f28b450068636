namespace Ralrorex.X.Core
{
	/// <summary>A single action the X agent takes on a task: its <c>Kind</c>, a <c>Text</c> describing
	/// it, and the <c>Url</c> it went to, when known.</summary>
	public sealed record AgentStep(string Kind, string Text, string? Url = null);
}
