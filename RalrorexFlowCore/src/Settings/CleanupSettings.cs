using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Settings;

/// <summary>
/// The offline text step between recognition and insertion.
/// </summary>
public sealed class CleanupSettings : ObservableObject
{
	/// <summary>
	/// Filler removal is on by default.
	/// </summary>
	private bool _removeFillers = true;
	/// <summary>
	/// Starts at ArabicOutputStyle's first member.
	/// </summary>
	private ArabicOutputStyle _arabicStyle;

	public bool RemoveFillers { get => _removeFillers; set => Set(ref _removeFillers, value); }
	public ArabicOutputStyle ArabicStyle { get => _arabicStyle; set => Set(ref _arabicStyle, value); }
}
