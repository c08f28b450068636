namespace Ralrorex.X.Core
{
	/// <summary>What X was asked to do with a piece of text.</summary>
	public enum XTask
	{
		/// <summary>
		/// Find is the first member, so it is the default value of an unset XTask.
		/// </summary>
		Find,
		/// <summary>The panel's name for finding the matching entries.</summary>
		Research = Find,
		Summary,
		Ask,
		Translate
	}
}
