namespace Ralrorex.Chat.Core;

/// <summary>An attachment of one chat message: a file (text/PDF/Word) or a bitmap.</summary>
public sealed class ChatAttachment
{
    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// File carries extracted text in Text; Image points at a PNG saved next to the conversation
    /// through ImageFile.
    /// </summary>
    public AttachmentKind Kind { get; set; }

    /// <summary>Extracted text of a <see cref="AttachmentKind.File"/>; null for images.</summary>
    public string? Text { get; set; }

    /// <summary>PNG file name inside the conversation's files folder, for <see cref="AttachmentKind.Image"/>.</summary>
    public string? ImageFile { get; set; }

    /// <summary>True when the file's text was cut at the storage cap.</summary>
    public bool Truncated { get; set; }
}

public enum AttachmentKind
{
    /// <summary>
    /// Stored in the chat JSON, so existing values must keep their numbers.
    /// </summary>
    File = 0,
    Image = 1,
}
