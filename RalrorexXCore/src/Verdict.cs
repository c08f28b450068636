namespace Ralrorex.X.Core
{
	/// <summary>A verdict on a piece of text.</summary>
	public enum Verdict
	{
		/// <summary>
		/// Members keep their declared order, so No, Maybe and Yes map to 0, 1 and 2.
		/// </summary>
		No,

		Maybe,

		Yes,

		Matching = Yes
	}
}
