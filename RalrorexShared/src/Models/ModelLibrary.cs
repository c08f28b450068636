/*
 * Builds the list of local model files the app can offer by merging a saved list of user-added
 * entries with a recursive scan of the models folder. Classification runs through Detect and
 * IsSpeechModel, which use folder names, file names and GGUF header data read through a shared
 * cache keyed by path, size and write time. A model counts as vision only when FindProjector pairs
 * it with a projector file in the same folder. Add and Remove rewrite library.json and then raise
 * the static Changed event, which every instance shares.
 */
using System.IO;

namespace Ralrorex.Shared.Models;

/// <summary>
/// Keeps track of every GGUF and Whisper model on disk and how each one is meant to be used.
///
/// Every model folder is scanned on demand rather than indexed up front.
///
/// Sorting is by rule: mmproj files are projectors, a model with a projector paired next
/// to it is vision, and anything under a speech folder or naming an ASR family is speech.
/// </summary>
public sealed class ModelLibrary
{
	/// <summary>
	/// Words too common in model file names to pair a projector with its model.
	/// The size suffix is checked separately because it changes for every parameter count.
	/// </summary>
	static readonly HashSet<string> CommonWords = new(StringComparer.OrdinalIgnoreCase)
	{
		"mmproj", "model", "instruct", "chat", "base", "gguf", "f16",
		"f32", "bf16", "q8", "q6", "q5", "q4", "q3", "q2", "k", "m", "s", "l",
		"0", "1", "it"
	};

	/// <summary>
	/// Root of the models folder; library.json, the custom folder and every scan hang off it.
	/// </summary>
	readonly string _modelsDir;
	/// <summary>
	/// User-added entries, newest first, persisted as library.json; scanned models are never stored
	/// here.
	/// </summary>
	List<LibraryModel> _added;

	public const string SpeechModelProblem =
		"This is a speech recognition model (Cohere Transcribe, Qwen3-ASR, Whisper). It belongs " +
		"under Talk Flow → Speech model → Dictation engine, not as a text AI model.";

	public ModelLibrary(string modelsDir)
	{
		_modelsDir = modelsDir;
		// A missing library file yields an empty list through the factory, so a fresh models
		// folder starts with no user entries.
		_added = JsonFile.LoadOrDefault(FilePath, () => new List<LibraryModel>());
	}

	/// <summary>Raised when a model is added or removed.</summary>
	public static event Action? Changed;

	public string FilePath => Path.Combine(_modelsDir, "library.json");

	public string CustomDir => Path.Combine(_modelsDir, "custom");

	/// <summary>
	/// Every model, in display order. User models first, then
	/// anything found on disk that nothing else claimed.
	/// </summary>
	public IReadOnlyList<LibraryModel> All()
	{
		// User entries go first so that, when a scanned file has the same path, the user's kind,
		// name and projector win.
		var all = new List<LibraryModel>(_added);
		// Paths are compared after Normalize and without case, so "C:\M\a.gguf" and "c:\m\a.gguf\"
		// count as one model.
		var seen = new HashSet<string>(
			all.Select(m => Normalize(m.Path)), StringComparer.OrdinalIgnoreCase);

		foreach (var found in Scan(_modelsDir))
			if (seen.Add(Normalize(found.Path))) all.Add(found);

		return all;
	}

	/// <summary>
	/// The models to offer for a given slot.
	///
	/// Speech models are only offered for the speech slot.
	/// </summary>
	public IReadOnlyList<LibraryModel> For(LibraryModelKind kind)
	{
		// The speech filter only narrows non-speech slots, so even a user-added file under a
		// speech folder is kept out of the text and vision lists.
		return All()
			.Where(m => m.Serves(kind) && m.Exists)
			.Where(m => kind == LibraryModelKind.Speech || !IsSpeechModel(m.Path))
			.ToList();
	}

	/// <summary>Adds a model by path as the given kind.</summary>
	public LibraryModel Add(string path, LibraryModelKind kind,
		string? name = null, string? projectorPath = null, string? sourceUrl = null)
	{
		if (!File.Exists(path))
			throw new FileNotFoundException("The model file was not found.", path);

		// Only vision needs a projector; for any other kind a passed projectorPath is ignored and
		// stored as null.
		if (kind == LibraryModelKind.Vision &&
			(projectorPath is null || !File.Exists(projectorPath)))
			throw new FileNotFoundException("A vision model needs its projector file (mmproj).", projectorPath);

		// Re-adding a path replaces its old entry instead of duplicating it, and the new one then
		// moves to the front.
		_added.RemoveAll(m => string.Equals(Normalize(m.Path), Normalize(path), StringComparison.OrdinalIgnoreCase));

		var model = new LibraryModel
		{
			Path = Path.GetFullPath(path),
			Kind = kind,
			Name = string.IsNullOrWhiteSpace(name) ? DisplayName(path) : name.Trim(),
			ProjectorPath = kind == LibraryModelKind.Vision ? Path.GetFullPath(projectorPath!) : null,
			SourceUrl = sourceUrl,
			UserAdded = true
		};

		_added.Insert(0, model);
		// Saving also raises Changed, so listeners refresh after every add.
		Save();
		return model;
	}

	public void Remove(LibraryModel model)
	{
		// Matches by normalized path rather than by reference, and saves and raises Changed even
		// when nothing matched.
		_added.RemoveAll(m => string.Equals(Normalize(m.Path), Normalize(model.Path), StringComparison.OrdinalIgnoreCase));
		Save();
	}

	/// <summary>
	/// True if this file is a speech model rather than text or vision, judged by its folder,
	/// its file name or its GGUF architecture. Used by Detect, so ASR files never surface as text models.
	/// </summary>
	public static bool IsSpeechModel(string path)
	{
		if (string.IsNullOrWhiteSpace(path))
			return false;

		var full = Path.GetFullPath(path);
		// Splits the absolute path, so the folder rule below looks at every folder from the drive
		// root down, not just those under the models folder.
		var parts = full.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

		// Everything under models/speech/ is speech by location, regardless of file name.
		if (parts.SkipLast(1).Any(p => p.Equals("speech", StringComparison.OrdinalIgnoreCase) ||
			p.StartsWith("speech-engine", StringComparison.OrdinalIgnoreCase)))
			return true;

		var stem = Path.GetFileNameWithoutExtension(path);
		if (HasSpeechKeyword(stem))
			return true;

		// The header is read only for existing .gguf files; a speech architecture name in it
		// catches models whose file name gives no hint.
		if (File.Exists(path) && path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase))
		{
			var arch = Info(path)?.Architecture;
			return HasSpeechKeyword(arch);
		}

		return false;
	}

	/// <summary>
	/// What this file is and how to invoke it, or why it cannot be invoked at all.
	/// </summary>
	public static (LibraryModelKind Kind, string? ProjectorPath, string? Error) Detect(string path)
	{
		// Whisper models are plain ggml bins, not GGUF, so they never parse as one.
		if (path.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
			return (LibraryModelKind.Speech, null, null);

		// Order matters: projectors are rejected before the speech check, and speech is ruled out
		// before projector pairing, so a speech model never comes back as vision.
		var info = Info(path);
		if (info is null)
			return (LibraryModelKind.Text, null, "This is not a GGUF or Whisper (.bin) model file.");

		if (info.IsProjector)
		{
			return (LibraryModelKind.Vision, null,
				"This file is a vision projector (mmproj). Choose the main model file; Ralrorex finds the projector next to it.");
		}

		if (IsSpeechModel(path))
			return (LibraryModelKind.Speech, null, SpeechModelProblem);

		var projector = FindProjector(path);
		if (projector is not null)
			return (LibraryModelKind.Vision, projector, null);

		return (LibraryModelKind.Text, null, null);
	}

	/// <summary>
	/// A model is only called vision when a projector can be paired with it, and the pair
	/// sits in the same folder. Folders rarely match the model name, so matching is over words.
	/// </summary>
	public static string? FindProjector(string modelPath)
	{
		var full = Path.GetFullPath(modelPath);
		var dir = Path.GetDirectoryName(full);
		if (dir is null || !Directory.Exists(dir))
			return null;

		// Only the model's own folder is searched, not subfolders; the count includes the model
		// itself.
		var files = Directory.EnumerateFiles(dir, "*.gguf").ToList();
		var projectors = files.Where(IsProjectorFile).ToList();
		if (projectors.Count == 0)
			return null;

		// Only one model here means only one projector can belong to it.
		if (files.Count - projectors.Count == 1 && projectors.Count == 1)
			return projectors[0];

		// Example: gemma-3-4b-it-q4_k_m yields {gemma} and mmproj-gemma-3-4b-f16 yields {gemma},
		// so they pair. If several projectors match, the first one listed wins.
		var words = Words(full);
		return projectors.FirstOrDefault(p => Words(p).Overlaps(words));
	}

	static bool IsProjectorFile(string path)
	{
		// The name test comes first because it needs no header read.
		if (Path.GetFileName(path).Contains("mmproj", StringComparison.OrdinalIgnoreCase))
			return true;

		return Info(path)?.IsProjector == true;
	}

	static HashSet<string> Words(string path)
	{
		var name = Path.GetFileNameWithoutExtension(path).ToLowerInvariant();
		// Drops one-letter pieces, all-digit pieces, size tags and CommonWords, leaving only words
		// that can tell models apart.
		return name.Split(['-', '_', '.', ' '])
			.Where(w => w.Length > 1 && !CommonWords.Contains(w) &&
				!w.All(char.IsDigit) && !IsSize(w))
			.ToHashSet();
	}

	/// <summary>
	/// True for tags like 7b, 1.5b or 350m; a lone b or m is excluded by the length check.
	/// </summary>
	static bool IsSize(string word) =>
		word.Length > 1 &&
		(word[^1] == 'b' || word[^1] == 'm') &&
		word[..^1].All(c => char.IsDigit(c) || c == '.');

	static GgufInfo? Info(string path)
	{
		// Headers are cached by size and date so rescans do not reread unchanged files.
		var fileInfo = new FileInfo(path);
		// The header read below happens outside the lock, so two threads may read the same file at
		// once; the later write simply replaces the entry.
		lock (InfoCache)
		{
			if (InfoCache.TryGetValue(path, out var cached) &&
				cached.Size == fileInfo.Length && cached.Date == fileInfo.LastWriteTimeUtc)
				return cached.Info;
		}

		var info = GgufInfo.TryRead(path);
		// Null results are cached too, so files that are not GGUF are not reparsed until their
		// size or time changes.
		lock (InfoCache) InfoCache[path] = (fileInfo.Length, fileInfo.LastWriteTimeUtc, info);
		return info;
	}

	static readonly Dictionary<string, (long Size, DateTime Date, GgufInfo? Info)> InfoCache =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>A readable name from a file name, for files that carry none.</summary>
	public static string DisplayName(string path)
	{
		var name = Path.GetFileNameWithoutExtension(path);
		if (name.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase))
			name = "Whisper " + name[5..];

		return name.Replace('-', ' ').Replace('_', ' ').Trim();
	}

	/// <summary>
	/// Walks a models directory for everything that looks usable, pairing vision
	/// projectors with their models.
	/// </summary>
	static IEnumerable<LibraryModel> Scan(string root)
	{
		if (!Directory.Exists(root))
			yield break;

		// Only ggml- prefixed .bin files are listed, all as speech; other .bin files in the tree
		// are ignored.
		foreach (var file in SafeFiles(root, "*.bin"))
		{
			var name = Path.GetFileName(file);
			if (!name.StartsWith("ggml-", StringComparison.OrdinalIgnoreCase)) continue;
			yield return new LibraryModel
			{
				Path = file,
				Kind = LibraryModelKind.Speech,
				Name = DisplayName(file)
			};
		}

		foreach (var file in SafeFiles(root, "*.gguf"))
		{
			var info = Info(file);
			if (info is null || info.IsProjector) continue;
			if (Path.GetFileName(file).Contains("mmproj", StringComparison.OrdinalIgnoreCase)) continue;
			// Speech GGUF files are skipped here, so the scan only surfaces speech models through
			// the .bin branch.
			if (IsSpeechModel(file)) continue;

			var projector = FindProjector(file);
			yield return new LibraryModel
			{
				Path = file,
				Kind = projector is null ? LibraryModelKind.Text : LibraryModelKind.Vision,
				ProjectorPath = projector,
				Name = string.IsNullOrWhiteSpace(info.Name) ? DisplayName(file)
					: info.Name + " (" + Path.GetFileNameWithoutExtension(file) + ")"
			};
		}
	}

	static IEnumerable<string> SafeFiles(string root, string pattern)
	{
		// ToList runs the whole walk inside the try, so an unreadable subfolder drops the entire
		// listing for this pattern instead of failing mid-scan.
		try { return Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).ToList(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Log.Warn("Scanning the models folder failed", ex);
			return [];
		}
	}

	/// <summary>
	/// Trailing separators are trimmed so folder-style paths compare equal; callers add the
	/// case-insensitive comparison.
	/// </summary>
	static string Normalize(string path) => Path.GetFullPath(path).TrimEnd('\\', '/');

	void Save()
	{
		JsonFile.Save(FilePath, _added);
		Changed?.Invoke();
	}

	/// <summary>
	/// Plain substring tests without case, so any name or architecture containing these letters
	/// anywhere counts as speech.
	/// </summary>
	internal static bool HasSpeechKeyword(string? value) =>
		value is not null &&
		(value.Contains("asr", StringComparison.OrdinalIgnoreCase) ||
		 value.Contains("transcribe", StringComparison.OrdinalIgnoreCase) ||
		 value.Contains("whisper", StringComparison.OrdinalIgnoreCase));
}
