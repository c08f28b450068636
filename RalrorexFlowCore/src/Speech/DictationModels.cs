using System;

namespace Ralrorex.Flow.Core.Speech;

/// <param name="Id">Stable name, the one kept in the settings.</param>
/// <param name="Name">What the chooser shows.</param>
/// <param name="Description">One line on how well it does and what for.</param>
/// <param name="FileName">The .gguf on disk inside the speech folder.</param>
/// <param name="Url">Where the file comes from when it has to be downloaded.</param>
/// <param name="SizeBytes">Size of the file; 0 when unknown.</param>
/// <param name="License">The model's licence.</param>
/// <param name="Languages">What the model deals with; null when it covers everything the engine does.</param>
/// <param name="TakesVocabulary">Whether the dictionary's names and terms are sent with the prompt.</param>
/// <param name="NeedsLanguage">True when the model must be told the language, so it speaks no language that is left unset.</param>
public sealed record DictationModel(
	string Id,
	string Name,
	string Description,
	string FileName,
	string Url,
	long SizeBytes,
	string License,
	IReadOnlyList<string>? Languages,
	bool TakesVocabulary,
	bool NeedsLanguage)
{
	/// <summary>
	/// Whisper is known by its id, so a row built with WhisperId counts as Whisper wherever
	/// IsWhisper is asked.
	/// </summary>
	public bool IsWhisper => Id is DictationModels.WhisperId;

	/// <summary>True when the model speaks this language; with no language given, true when the model does not need one.</summary>
	public bool Speaks(string? language)
		=> Languages is null || (language is null ? !NeedsLanguage : Languages.Contains(language));

	/// <summary>
	/// A size under 1 GB shows in whole megabytes, so 0 shows "0 MB" and 1_517_290_464 shows "1.5
	/// GB"; the megabyte figure is truncated by integer division.
	/// </summary>
	public string SizeText => SizeBytes >= 1_000_000_000 ? $"{SizeBytes / 1e9:0.0} GB" : $"{SizeBytes / 1_000_000} MB";
}

public static class DictationModels
{
	public const string WhisperId = "whisper";

	private const string Hf = "https://huggingface.co/handy-computer/";

	/// <summary>
	/// No file, URL or size: this row points at whatever Whisper model is set elsewhere, and its
	/// null language list makes Speaks true for every language.
	/// </summary>
	public static DictationModel Whisper { get; } = new(WhisperId, "Whisper",
		"The Whisper model chosen below. Every language, word times for files and calls.",
		string.Empty, string.Empty, 0, "MIT", null, true, false);

	/// <summary>Made for dictating Arabic: every dialect, Arabic with English words, about a third fewer mistakes than Whisper in dialect.</summary>
	public static DictationModel CohereArabic { get; } = new("cohere-arabic", "Cohere Transcribe Arabic",
		"Made for Arabic: all major dialects (Levantine, Egyptian, Gulf, Maghrebi), Arabic with English words. About a third fewer mistakes than Whisper in dialect. Arabic and English only.",
		"cohere-transcribe-arabic-07-2026-Q5_K_M.gguf", Hf + "cohere-transcribe-arabic-07-2026-gguf/resolve/main/cohere-transcribe-arabic-07-2026-Q5_K_M.gguf",
		1_770_270_112, "Apache-2.0", ["ar", "en"], false, true);

	/// <summary>30 languages, names and terms from your dictionary, and as accurate as Whisper Large v3 in Arabic.</summary>
	public static DictationModel Qwen3Asr { get; } = new("qwen3-asr", "Qwen3-ASR 1.7B",
		"30 languages with automatic detection; the most accurate for English and German, as good as Whisper Large v3 in Arabic. Uses your dictionary's names and terms.",
		"Qwen3-ASR-1.7B-Q5_K_M.gguf", Hf + "Qwen3-ASR-1.7B-gguf/resolve/main/Qwen3-ASR-1.7B-Q5_K_M.gguf",
		1_517_290_464, "Apache-2.0",
		["ar", "de", "en", "fr", "es", "it", "pt", "nl", "pl", "ru", "tr", "fa", "hi", "id", "ja", "ko", "zh", "vi", "th", "ms", "ro", "sv", "da", "fi", "cs", "el", "hu", "mk", "fil", "yue"],
		true, false);

	/// <summary>
	/// Find and For search this list, so a model left out of it can never be chosen and falls back
	/// to Whisper.
	/// </summary>
	public static IReadOnlyList<DictationModel> All { get; } = [Whisper, CohereArabic, Qwen3Asr];

	/// <summary>The one row for that id, or Whisper when there is no such id.</summary>
	public static DictationModel Find(string id) => All.FirstOrDefault(m => m.Id == id) ?? Whisper;

	/// <summary>
	/// The model that decodes the next recording for this language: the chosen model when it is
	/// installed and speaks the language, and Whisper otherwise.
	/// </summary>
	public static DictationModel For(string? chosenId, string? language, bool chosenInstalled)
	{
		// A null id is treated as Whisper, and Find turns an unknown id into Whisper too.
		var chosen = Find(chosenId ?? WhisperId);
		// A model that needs a language gets none here when the language is null, so Cohere with
		// no language set falls back to Whisper.
		return chosen.IsWhisper || !chosenInstalled || !chosen.Speaks(language)
			? Whisper
			: chosen;
	}
}
