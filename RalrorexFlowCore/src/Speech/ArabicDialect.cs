namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// Which Arabic variety a speaker uses, in the broad families a person would recognise.
/// </summary>
public enum ArabicDialect
{
    /// <summary>Syria, Lebanon, Jordan, Palestine.</summary>
    Levantine,

    /// <summary>Egypt.</summary>
    Egyptian,

    /// <summary>Saudi Arabia, Kuwait, the UAE and the rest of the Gulf.</summary>
    Gulf,

    /// <summary>Iraq.</summary>
    Iraqi,

    /// <summary>Morocco, Algeria, Tunisia and Libya.</summary>
    Maghrebi,

    /// <summary>Plain Modern Standard Arabic with no regional colour.</summary>
    Standard,

    // Short names the pickers use.
    Levant = Levantine,
    Egypt = Egyptian,
    Iraq = Iraqi,
    Maghreb = Maghrebi,
    Msa = Standard
}

/// <summary>What form finished Arabic text takes.</summary>
public enum ArabicOutputStyle
{
    /// <summary>Keeps the speaker's dialect in the text itself.</summary>
    KeepDialect,

    /// <summary>Modern Standard Arabic, the one written form readable across all Arabic-speaking countries.</summary>
    ModernStandard,

    // Names the pickers use.
    MatchSpoken = KeepDialect,
    Msa = ModernStandard
}
