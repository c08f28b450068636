using Ralrorex.Flow.Core.Ai;

namespace Ralrorex.Chat.Core;

/// <summary>Turns a conversation into the messages sent to whichever model answers — local or online, the same prompt.</summary>
public static class ChatPrompts
{
    /// <summary>File attachments of the newest message are cut to this; older messages carry a smaller slice.</summary>
    public const int MaxFileChars = 12000;

    public static string System(DateOnly today) =>
        "You are Ralrorex, a helpful assistant that runs privately on the user's own computer. " +
        "Answer in the language the user writes in (Arabic, German, English…); for Arabic use clear Modern Standard Arabic unless the user writes in a dialect. " +
        "Be direct and practical. Use Markdown: short paragraphs, lists, tables and code blocks when they help. " +
        "When files are attached, base your answer on them and say when something is not in them. " +
        $"Today is {today:yyyy-MM-dd}. You cannot browse the internet.";

    /// <summary>Builds a chat-completion prompt, keeping as much of the conversation as fits — newest messages first, the actual file only on the newest one.</summary>
    public static LlmPrompt Build(Conversation conversation, DateOnly today, int budgetChars = 20000, int maxTokens = 1500)
    {
        var messages = new List<LlmMessage>();
        var used = 0;
        for (var i = conversation.Messages.Count - 1; i >= 0; i--)
        {
            var m = conversation.Messages[i];
            var isCurrent = i == conversation.Messages.Count - 1;
            // The newest message carries up to 12000 characters per file and older ones 2000, so
            // old attachments do not crowd out recent turns.
            var text = Render(m, isCurrent ? MaxFileChars : 2000);
            // Walks from the newest message back and stops at the first one that would pass the
            // budget, so the kept history is always one unbroken recent stretch. The newest
            // message is always kept, even when it alone is over budget.
            if (used + text.Length > budgetChars && messages.Count > 0) break;
            // Example: with the default budget of 20000, a 30000-character message is cut to its
            // first 20000.
            if (text.Length > budgetChars) text = text[..budgetChars]; // one huge paste — keep its start
            used += text.Length;
            messages.Insert(0, new LlmMessage(m.Role == "assistant" ? "assistant" : "user", text));
        }
        // A conversation that opens with an assistant turn has nothing to answer — those prompts are refused.
        while (messages.Count > 0 && messages[0].Role != "user") messages.RemoveAt(0);
        // The system text goes in only after the trimming, so it never counts against the budget.
        messages.Insert(0, new LlmMessage("system", System(today)));
        return new LlmPrompt(messages, maxTokens, 0.6);
    }

    /// <summary>
    /// Turns a conversation into one <i>single-turn</i> prompt for a vision model: the earlier turns are folded
    /// into the text, and only the newest user message goes with the image. The newest text is kept when the
    /// earlier turns are too long.
    /// </summary>
    public static string ForImage(Conversation conversation, int budgetChars = 6000)
    {
        var sb = new global::System.Text.StringBuilder();
        // The newest message is left out because it goes with the picture. At most the six turns
        // before it are kept, as text only.
        var prior = conversation.Messages.Take(conversation.Messages.Count - 1).TakeLast(6)
            .Select(m => (m.Role == "user" ? "User" : "Assistant") + ": " + m.Text).ToList();
        if (prior.Count > 0)
        {
            var ctx = string.Join("\n", prior);
            // When too long, the end is kept (ctx[^budgetChars..]) because the latest turns matter
            // most to the question.
            sb.AppendLine("Conversation so far:").AppendLine(ctx.Length <= budgetChars ? ctx : ctx[^budgetChars..]).AppendLine();
        }
        var last = conversation.Messages[^1];
        sb.AppendLine("The user sends this picture and writes:").AppendLine(last.Text.Length > 0 ? last.Text : "What is in this picture?");
        sb.AppendLine().Append("Answer in the language of the user's message. Use Markdown when it helps.");
        return sb.ToString();
    }

    private static string Render(ChatMessage m, int fileChars)
    {
        if (m.Attachments.Count == 0) return m.Text;
        var sb = new global::System.Text.StringBuilder();
        foreach (var a in m.Attachments)
        {
            if (a.Kind == AttachmentKind.File && a.Text is not null)
            {
                // The shortened marker tells the model it sees only part of the file.
                var body = a.Text.Length > fileChars ? a.Text[..fileChars] + "\n[… shortened]" : a.Text;
                sb.AppendLine($"<file name=\"{a.Name}\">").AppendLine(body).AppendLine("</file>");
            }
            else sb.AppendLine($"[picture: {a.Name}]");
        }
        return sb.Append(m.Text).ToString();
    }
}
