/*
 * Exercises the writing feature end to end without a real model: prompt trimming, building and
 * answer cleaning, the merged list of built-in and custom actions, the history file and the
 * settings file. xUnit builds a new instance for each test, so every test gets its own temporary
 * directory, which Dispose deletes with everything the test wrote into it.
 */
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Shared;
using Ralrorex.Write.Core;

namespace Ralrorex.Tests;

public sealed class WriteTests : IDisposable
{
    /// <summary>
    /// Created in the field initializer, so the directory exists before any test body runs and each
    /// test's files stay apart.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-write-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>Stands where the writing model would be: keeps the prompt and gives back a fixed answer.</summary>
    sealed class CannedProcessor(string answer) : ITextProcessor
    {
        public LlmPrompt? Prompt;
        public string Status => "ready";
        /// <summary>
        /// The prompt is stored before the answer is returned, so the test can later check the
        /// system and user messages the builder produced.
        /// </summary>
        public Task<string> CompleteAsync(LlmPrompt prompt, CancellationToken ct) { Prompt = prompt; return Task.FromResult(answer); }
    }

    [Fact]
    public async Task AnActionBecomesAPrompt_AndTheAnswerIsCleanedForPasting()
    {
        // The runner's steps: trim, build, complete, clean.
        var fix = WriteLibrary.Default.Actions.Single(a => a.Id == "fix");
        var text = WritePrompts.Trim("teh quick fox. " + new string('x', 7000));
        var model = new CannedProcessor("<think>spelling</think>Here is the corrected text:\n<text>\n\"The quick fox.\"\n</text>");

        var result = WritePrompts.Clean(await model.CompleteAsync(WritePrompts.Build(fix, text), CancellationToken.None));

        Assert.Equal(WritePrompts.MaxChars, text.Length);
        Assert.Equal("The quick fox.", result);
        Assert.Contains(fix.Instruction, model.Prompt!.Messages[0].Content);
        Assert.Equal("user", model.Prompt.Messages[1].Role);
        Assert.Contains(text, model.Prompt.Messages[1].Content);
        Assert.InRange(model.Prompt.MaxTokens, 256, 4096);
        // A reply that holds nothing but a think block and spaces cleans to an empty string.
        Assert.Equal("", WritePrompts.Clean("  <think>nothing to say</think> "));
        Assert.Equal("short", WritePrompts.Trim("short"));
    }

    [Fact]
    public void BuiltInAndCustomActionsAreListedTogether_SkippingUnfinishedOnes()
    {
        var custom = new[]
        {
            new CustomAction { Name = "Formal German", Instruction = "Rewrite it as a formal German letter." },
            new CustomAction { Name = "Key facts", Instruction = "List the dates and amounts.", Kind = WriteKind.Answer },
            new CustomAction { Name = "Half written", Instruction = " " },
        };

        // Built-ins come first and keep their order; customs follow, and the one whose instruction
        // is only a space is left out.
        var all = WriteLibrary.Default.With(custom).ToList();

        Assert.Equal(WriteLibrary.Default.Actions, all.Take(WriteLibrary.Default.Actions.Count));
        var mine = all.Skip(WriteLibrary.Default.Actions.Count).ToList();
        Assert.Equal(["Formal German", "Key facts"], mine.Select(a => a.Name));
        // The first custom action never sets Kind, so Rewrite is expected as its default.
        Assert.Equal([WriteKind.Rewrite, WriteKind.Answer], mine.Select(a => a.Kind));
        Assert.Equal("List the dates and amounts.", mine[1].Instruction);
        // Every built-in the search keywords promise is there.
        foreach (var id in new[] { "rewrite", "fix", "translate", "summarize", "explain", "reply", "compose" })
            Assert.Contains(WriteLibrary.Default.Actions, a => a.Id == id);
    }

    [Fact]
    public void HistoryKeepsTheNewestWithinItsLimit_RemovesAndClears_AndIsKeptOnDisk()
    {
        var file = Path.Combine(_dir, "history.json");
        var history = new WriteHistory(file);
        var changes = 0;
        history.Changed += () => changes++;

        // Four entries with a limit of 3 must drop the oldest, text 1.
        for (var i = 1; i <= 4; i++)
            history.Add(new WriteHistoryEntry { ActionName = "Rewrite", Original = "text " + i, Result = "new " + i }, limit: 3);

        // Newest first: the last entry added is at index 0.
        Assert.Equal(["new 4", "new 3", "new 2"], history.Snapshot().Select(e => e.Result));
        // A fresh instance reading the same file sees the same entries, so every Add must already
        // have written to disk.
        Assert.Equal(["new 4", "new 3", "new 2"], new WriteHistory(file).Snapshot().Select(e => e.Result));

        // Index 1 is new 3, the middle entry.
        history.Remove(history.Snapshot()[1].Id);
        history.Remove("no such id");
        Assert.Equal(["new 4", "new 2"], new WriteHistory(file).Snapshot().Select(e => e.Result));

        history.Clear();
        Assert.Empty(new WriteHistory(file).Snapshot());
        // Four adds, one real remove and one clear give 6, so removing an unknown id must not
        // raise Changed.
        Assert.Equal(6, changes);
    }

    [Fact]
    public void SettingsAreSavedAndLoadedBack_WithACustomAction()
    {
        var file = Path.Combine(_dir, "settings.json");
        // Load is called before the file exists, so it has to return usable settings rather than
        // fail.
        var settings = WriteSettings.Load(file);
        settings.Hotkey = new GlobalHotkey(0x52, KeyModifiers.Control | KeyModifiers.Shift);
        settings.ModelSource = WriteModelSource.ChooseFile;
        settings.ModelPath = @"C:\models\gemma.gguf";
        settings.CustomActions.Add(new CustomAction { Name = "Shorter", Instruction = "Make it half as long.", Kind = WriteKind.Rewrite });
        settings.Save(file);

        var back = WriteSettings.Load(file);

        Assert.Equal(new GlobalHotkey(0x52, KeyModifiers.Ctrl | KeyModifiers.Shift), back.Hotkey);
        Assert.Equal(WriteModelSource.File, back.ModelSource);
        Assert.Equal(WriteModelSource.CustomPath, back.ModelSource);
        Assert.Equal(@"C:\models\gemma.gguf", back.ModelPath);
        var action = Assert.Single(back.CustomActions);
        Assert.Equal(("Shorter", "Make it half as long."), (action.Name, action.Instruction));

        // Unreadable JSON must fall back to the default hotkey instead of throwing.
        File.WriteAllText(file, "{ broken");
        Assert.Equal(WriteSettings.DefaultHotkey, WriteSettings.Load(file).Hotkey);
    }
}
