namespace Ralrorex.Shared
{
    /// <summary>The setting "Interface language". System follows Windows: Arabic or German where installed, else English.</summary>
    public enum LanguageChoice
    {
        /// <summary>
        /// Values are fixed numbers, so reordering changes what stored settings mean.
        /// </summary>
        English = 0,
        Arabic = 1,
        German = 2,
        System = 3
    }
}
