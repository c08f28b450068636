/*
 * Runs one writing action: it resolves the model through WriteModule.Engine, turns a resolve
 * problem into an error outcome without calling anything, and otherwise trims the text, builds the
 * prompt, awaits the processor and cleans the reply. Successes and thrown failures are both
 * written to WriteModule.History when KeepHistory is on. Cancellation is not turned into an
 * outcome; it reaches the caller as an exception.
 */
using System.Diagnostics;

using Ralrorex.Shared;
using Ralrorex.Write.Core;

namespace Ralrorex.Write.App.Services;

/// <summary>What a writing action came back with.</summary>
internal sealed record WriteOutcome(string? Result, string Model, long Milliseconds, string? Error)
{
    /// <summary>A result worth replacing the text with.</summary>
    public bool Ok => Error is null && !string.IsNullOrEmpty(Result);
}

/// <summary>Asks the model to perform one writing action, and is cancellable.</summary>
internal static class WriteRunner
{
    /// <param name="action">What to do to the text.</param>
    /// <param name="text">The text.</param>
    /// <param name="ct">Ends the call.</param>
    /// <exception cref="OperationCanceledException">When <paramref name="ct"/> ends.</exception>
    public static async Task<WriteOutcome> RunAsync(WriteAction action, string text, CancellationToken ct)
    {
        WriteModel model = WriteModule.Engine.Resolve();

        // A null processor with no problem still fails, with a generic message.
        if (model.Problem is not null || model.Processor is null)
        {
            return new WriteOutcome(null, model.Name, 0, model.Problem ?? "No AI model is available.");
        }

        // Trimmed before the prompt and before Remember, so history keeps the text that was
        // actually sent.
        text = WritePrompts.Trim(text);

        Stopwatch sw = Stopwatch.StartNew();

        try
        {
            string raw = await model.Processor.CompleteAsync(WritePrompts.Build(action, text), ct);
            string result = WritePrompts.Clean(raw);

            // An empty cleaned reply fails without a history entry, unlike a thrown error.
            if (result.Length == 0)
            {
                return new WriteOutcome(null, model.Name, sw.ElapsedMilliseconds, "The model returned no text. Try again, or try another action.");
            }

            Log.Info($"Write: {action.Id} in {sw.ElapsedMilliseconds} ms ({model.Name})");
            Remember(action, text, model.Name, result, sw.ElapsedMilliseconds, failed: false);

            return new WriteOutcome(result, model.Name, sw.ElapsedMilliseconds, null);
        }
        catch (OperationCanceledException)
        {
            // Rethrown ahead of the general catch, so a cancel is neither logged as an error nor
            // kept in history.
            throw;
        }
        catch (Exception ex)
        {
            Log.Error($"Write action {action.Id} failed", ex);
            // A failed entry stores the exception message as its result.
            Remember(action, text, model.Name, ex.Message, sw.ElapsedMilliseconds, failed: true);

            return new WriteOutcome(null, model.Name, sw.ElapsedMilliseconds, "Writing failed: " + ex.Message);
        }
    }

    private static void Remember(WriteAction action, string original, string model, string result, long ms, bool failed)
    {
        if (!WriteModule.Settings.KeepHistory)
        {
            return;
        }

        WriteModule.History.Add(new WriteHistoryEntry
        {
            ActionName = action.Name,
            Original = original,
            Result = result,
            Model = model,
            DurationMs = ms,
            Failed = failed
        }, WriteModule.Settings.HistoryLimit);
    }
}
