namespace Ralrorex.X.Core
{
	/// <summary>One turn of a conversation with X: who spoke (<c>Role</c>) and what was said.</summary>
	public sealed record ChatTurn(string Role, string Text);
}
