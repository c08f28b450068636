namespace Ralrorex.Shots.Core.Settings;

/// <summary>
/// Shot's own first-party menu language.
/// </summary>
public enum UiLanguage
{
    /// <summary>
    /// Explicit values keep stored settings stable if members move.
    /// </summary>
    Arabic = 0,
    English = 1,
    German = 2,
    Ar = Arabic,
    En = English,
    De = German,
}
