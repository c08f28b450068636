/*
 * Holds the writing actions on offer: a fixed built-in set shared through Default, to which With
 * appends the person's custom actions. With drops any custom entry whose name or instruction is
 * null, empty or whitespace. Each remaining entry gets the id "custom:" plus its name, one shared
 * glyph, and its instruction as both the short line and the prompt text.
 */
namespace Ralrorex.Write.Core;

/// <summary>The writing actions: the built-in ones, and the person's own after them.</summary>
public sealed class WriteLibrary(IReadOnlyList<WriteAction> actions)
{
    /// <summary>
    /// Built once and shared. The list order here is the order in which Actions and With return the
    /// built-in actions. Each instruction line is the text that tells the model what to do with the
    /// person's text.
    /// </summary>
    public static WriteLibrary Default { get; } = new(
    [
        new("rewrite", "Rewrite", "\uE70F", "Clearer and smoother, same meaning", WriteKind.Rewrite,
            "Rewrite the text so it reads clearly and smoothly. Keep its meaning, its language and its tone."),
        new("fix", "Fix grammar and spelling", "\uE8FB", "Only the mistakes change", WriteKind.Rewrite,
            "Correct the grammar, spelling and punctuation of the text. Change nothing else."),
        new("translate", "Translate to English", "\uE774", "The same text in English", WriteKind.Rewrite,
            "Translate the text into English."),
        new("summarize", "Summarize", "\uE8FD", "The main points, short", WriteKind.Answer,
            "Summarize the text in a few short sentences, in the language of the text."),
        new("explain", "Explain", "\uE897", "What it says, in simple words", WriteKind.Answer,
            "Explain what the text says in simple words, in the language of the text."),
        new("reply", "Write a reply", "\uE8CA", "An answer to this message", WriteKind.Answer,
            "The text is a message the person received. Write a polite reply to it, in the language of the message."),
        new("compose", "Compose", "\uE932", "Turn notes into a finished text", WriteKind.Rewrite,
            "The text is notes or a request. Write the finished text it describes, in the language of the notes."),
    ]);

    /// <summary>The built-in actions.</summary>
    public IReadOnlyList<WriteAction> Actions { get; } = actions;

    /// <summary>The built-in actions, then every custom action that has a name and an instruction.</summary>
    public IEnumerable<WriteAction> With(IEnumerable<CustomAction> custom) =>
        Actions.Concat(custom
            .Where(c => !string.IsNullOrWhiteSpace(c.Name) && !string.IsNullOrWhiteSpace(c.Instruction))
            .Select(c => new WriteAction("custom:" + c.Name, c.Name, "\uE734", c.Instruction, c.Kind, c.Instruction)));
}
