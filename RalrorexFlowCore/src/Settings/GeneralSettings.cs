using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Settings;

public sealed class GeneralSettings : ObservableObject
{
	private ThemePreference _theme;
	/// <summary>
	/// Holds shorter than 250 ms are ignored.
	/// </summary>
	private int _minHoldMs = 250;
	private int _maxRecordingSeconds = 300;
	/// <summary>
	/// -1 stands for no device index chosen.
	/// </summary>
	private int _microphoneDevice = -1;
	private InsertMethod _insertMethod;
	private bool _restoreClipboard = true;
	private bool _startWithWindows;
	/// <summary>
	/// An idle model is unloaded after 15 minutes by default.
	/// </summary>
	private int _unloadModelsAfterMinutes = 15;
	/// <summary>
	/// At most 500 history entries by default.
	/// </summary>
	private int _historyLimit = 500;
	private bool _paused;

	public ThemePreference Theme { get => _theme; set => Set(ref _theme, value); }

	/// <summary>Holds shorter than this do nothing, so a brush of the key is not a recording.</summary>
	public int MinHoldMs { get => _minHoldMs; set => Set(ref _minHoldMs, value); }

	public int MaxRecordingSeconds { get => _maxRecordingSeconds; set => Set(ref _maxRecordingSeconds, value); }

	/// <summary>The capture device's index.</summary>
	public int MicrophoneDevice { get => _microphoneDevice; set => Set(ref _microphoneDevice, value); }

	public InsertMethod InsertMethod { get => _insertMethod; set => Set(ref _insertMethod, value); }
	public bool RestoreClipboard { get => _restoreClipboard; set => Set(ref _restoreClipboard, value); }
	public bool StartWithWindows { get => _startWithWindows; set => Set(ref _startWithWindows, value); }

	/// <summary>How long an idle speech model stays in memory.</summary>
	public int UnloadModelsAfterMinutes { get => _unloadModelsAfterMinutes; set => Set(ref _unloadModelsAfterMinutes, value); }

	public int HistoryLimit { get => _historyLimit; set => Set(ref _historyLimit, value); }

	/// <summary>The pause switch.</summary>
	public bool Paused { get => _paused; set => Set(ref _paused, value); }
}
