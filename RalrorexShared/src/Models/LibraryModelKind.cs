namespace Ralrorex.Shared.Models
{
    /// <summary>What a library entry is.</summary>
    public enum LibraryModelKind
    {
        /// <summary>
        /// Values are fixed numbers, so reordering changes what stored entries mean.
        /// </summary>
        Speech = 0,
        Text = 1,
        Vision = 2,
        // The names other modules use for text models.
        Llm = Text,
        Language = Text
    }
}
