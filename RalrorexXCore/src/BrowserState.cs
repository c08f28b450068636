using System.Collections.Generic;

namespace Ralrorex.X.Core
{
	/// <summary>A snapshot of the browser for one agent turn: the search results, where the browser
	/// is, a compact <c>Snapshot</c> the model can reason over, the <c>FullText</c> of the page, and an
	/// optional <c>Screenshot</c>.</summary>
	public sealed record BrowserState(
		IReadOnlyList<BrowserResult> Results,
		string Url,
		string Title,
		string Snapshot,
		string FullText = "")
	{
		/// <summary>
		/// Left null when no image was captured; set only through an initializer, so the record
		/// stays immutable.
		/// </summary>
		public byte[]? Screenshot { get; init; }
	}
}
