/*
 * Holds a chat in memory: messages with role, text, attachments and time, grouped in a
 * Conversation with an id, title and timestamps. NameFromFirstQuestion gives the chat a title
 * once, from its first user message.
 */
namespace Ralrorex.Chat.Core;

/// <summary>One turn of the conversation.</summary>
public sealed class ChatMessage
{
    public string Role { get; set; } = "user"; // user | assistant
    public string Text { get; set; } = string.Empty;
    public List<ChatAttachment> Attachments { get; set; } = [];
    public DateTime Time { get; set; } = DateTime.Now;

    /// <summary>Model that answered (assistant messages only).</summary>
    public string? Model { get; set; }
}

public sealed class Conversation
{
    /// <summary>
    /// The local timestamp plus six hex characters of a GUID makes ids sort by creation time and
    /// stay distinct within one second.
    /// </summary>
    public string Id { get; set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N")[..6];
    public string Title { get; set; } = "New chat";
    public DateTime Created { get; set; } = DateTime.Now;
    public DateTime Updated { get; set; } = DateTime.Now;
    public List<ChatMessage> Messages { get; set; } = [];

    public void NameFromFirstQuestion()
    {
        var first = Messages.FirstOrDefault(m => m.Role == "user");
        // Renames only while the title is still the default, so a title already set is kept.
        if (first is null || Title != "New chat") return;
        var text = System.Text.RegularExpressions.Regex.Replace(first.Text, @"\s+", " ").Trim();
        if (text.Length == 0) text = first.Attachments.FirstOrDefault()?.Name ?? "New chat";
        // A 60-character question becomes its first 48 characters, with trailing spaces trimmed,
        // plus an ellipsis.
        Title = text.Length <= 48 ? text : text[..48].TrimEnd() + "…";
    }
}
