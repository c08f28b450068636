using UglyToad.PdfPig;
using Ralrorex.Flow.Core;

namespace Ralrorex.Letters.Core;

/// <summary>
/// DueSoon only reminds about letters in the Open state.
/// </summary>
public enum LetterStatus { Processing, Open, Done, Failed }
