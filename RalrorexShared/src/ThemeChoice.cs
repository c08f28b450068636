namespace Ralrorex.Shared
{
    /// <summary>The setting "Window theme": the app's fixed dark colors, its light opposite, or Windows' own light/dark mode.</summary>
    public enum ThemeChoice
    {
        /// <summary>
        /// Values are fixed numbers, so reordering changes what stored settings mean.
        /// </summary>
        Dark = 0,
        Light = 1,
        System = 2
    }
}
