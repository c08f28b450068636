/*
 * Runs letter analysis and reply drafting against an AI model. It reuses the write module's engine
 * while that module is running, and otherwise a private engine created on first use. Both async
 * methods resolve the model first and throw when it has no processor, using the model's reported
 * problem as the message when there is one. A reply takes three model calls: generate the body,
 * wrap it into a full German letter using the profile and analysis, then translate that German
 * text into Arabic. The unload methods act only on the private engine.
 */
using System.Diagnostics;
using Ralrorex.Letters.Core;
using Ralrorex.Shared;
using Ralrorex.Write.App;
using Ralrorex.Write.App.Services;
using Ralrorex.Write.Core;

namespace Ralrorex.Letters.App.Services;

internal static class LetterAssistant
{
	/// <summary>
	/// Created only when the write module is not running; the module's own engine is never unloaded
	/// from here.
	/// </summary>
	private static WriteEngine? _ownEngine;

	public static WriteModel Model()
	{
		WriteEngine engine = WriteModule.IsRunning
			? WriteModule.Engine
			: _ownEngine ??= new WriteEngine(new WriteSettings());
		return engine.Resolve();
	}

	public static async Task AnalyzeAsync(Letter letter, CancellationToken ct)
	{
		WriteModel model = Model();
		if (model.Processor is null)
		{
			throw new InvalidOperationException(model.Problem ?? "No AI model is available.");
		}

		var stopwatch = Stopwatch.StartNew();
		string raw = await model.Processor.CompleteAsync(
			LetterPrompts.BuildAnalysis(letter.Text, DateOnly.FromDateTime(DateTime.Today)), ct);

		letter.Analysis = LetterPrompts.ParseAnalysis(raw, letter.Text);
		letter.Model = model.Name;
		letter.Status = LetterStatus.Analyzed;
		letter.Error = null;
		// The logged json flag is true when parsing left RawText null.
		Log.Info($"Letters: explained in {stopwatch.ElapsedMilliseconds} ms " +
			$"({model.Name}, json={letter.Analysis.RawText is null})");
	}

	public static async Task<LetterReply> ReplyAsync(Letter letter, ReplyIntent intent, string notes,
		IProgress<string> progress, CancellationToken ct)
	{
		WriteModel model = Model();
		if (model.Processor is null)
		{
			throw new InvalidOperationException(model.Problem ?? "No AI model is available.");
		}

		progress.Report("Writing the German letter with " + model.Name + "…");
		string generated = await model.Processor.CompleteAsync(
			LetterPrompts.BuildReplyBody(letter, intent, notes), ct);

		// A letter that has not been analyzed gets an empty analysis, so composing can still run.
		string german = LetterPrompts.ComposeLetter(LettersModule.Settings.Profile,
			letter.Analysis ?? new LetterAnalysis(), intent, generated,
			DateOnly.FromDateTime(DateTime.Today));

		progress.Report("Translating it into Arabic for you…");
		string arabic = LetterPrompts.Clean(await model.Processor.CompleteAsync(
			LetterPrompts.BuildReplyTranslation(german), ct));

		return new LetterReply
		{
			Intent = intent.Id,
			Notes = notes,
			German = german,
			Arabic = arabic
		};
	}

	public static void Unload() => _ownEngine?.Unload();

	public static void UnloadIfIdle(int minutes) => _ownEngine?.UnloadIfIdle(minutes);
}
