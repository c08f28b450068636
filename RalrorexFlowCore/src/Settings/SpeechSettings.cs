using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Settings;

public sealed class SpeechSettings : ObservableObject
{
	private string _modelPath = string.Empty;
	private bool _useGpu = true;
	/// <summary>
	/// Zero is the default thread count.
	/// </summary>
	private int _threads;
	private ArabicDialect _dialect;
	private string _extraPrompt = string.Empty;
	private bool _bestAccuracy = true;
	/// <summary>
	/// Starts as Whisper, the fallback every unknown id maps to.
	/// </summary>
	private string _dictationModel = DictationModels.WhisperId;

	public string ModelPath { get => _modelPath; set => Set(ref _modelPath, value); }

	public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }

	public int Threads { get => _threads; set => Set(ref _threads, value); }

	/// <summary>The dialect whose spelling the prompt asks for.</summary>
	public ArabicDialect Dialect { get => _dialect; set => Set(ref _dialect, value); }

	/// <summary>Free text added to the prompt.</summary>
	public string ExtraPrompt { get => _extraPrompt; set => Set(ref _extraPrompt, value); }

	/// <summary>Beam search instead of greedy decoding: slower, usually more accurate.</summary>
	public bool BestAccuracy { get => _bestAccuracy; set => Set(ref _bestAccuracy, value); }

	/// <summary>
	/// Which speech model decodes the recording behind the hotkey. An id that is not in the
	/// catalogue becomes Whisper's.
	/// </summary>
	public string DictationModel { get => _dictationModel; set => Set(ref _dictationModel, DictationModels.Find(value).Id); }
}
