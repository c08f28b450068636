using UglyToad.PdfPig;
using Ralrorex.Flow.Core;

namespace Ralrorex.Letters.Core;

/// <summary>
/// DueSoon only reminds about letters in the Open state. Explained, analysed and ready letters are
/// Open; a letter being read or explained is Processing.
/// </summary>
public enum LetterStatus
{
    Processing, Open, Done, Failed,
    Working = Processing, Analysing = Processing,
    Analyzed = Open, Explained = Open, Ready = Open,
}
