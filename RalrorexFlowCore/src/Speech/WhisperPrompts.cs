namespace Ralrorex.Flow.Core.Speech;

/// <summary>
/// What to feed Whisper as its prompt so it writes a dialect's spelling instead of only formal
/// Arabic: a short sample of the dialect, extra text and the dictionary's terms.
/// </summary>
public static class WhisperPrompts
{
	/// <summary>
	/// Longer prompts are cut at this many characters, which can drop the end of the dictionary
	/// terms.
	/// </summary>
	private const int MaxPromptChars = 600;

	/// <summary>A short sentence of the dialect to give as the prompt; any other dialect gets formal Arabic.</summary>
	public static string DialectSample(ArabicDialect dialect) => dialect switch
	{
		ArabicDialect.Levantine => "مرحبا، كيفك؟ شو عم تعمل هلق؟ بدي احكيلك شو صار معي اليوم، والله كان يوم منيح كتير بس لسا ما خلصت الشغل. ليش ما إجيت مبارح؟ يلا منحكي بعدين إن شاء الله.",
		ArabicDialect.Egyptian => "إزيك؟ أنا عايز أقولك حاجة، النهارده كان يوم حلو أوي.",
		ArabicDialect.Gulf => "شلونك؟ أبي أقول لك شي، اليوم كان زين وايد.",
		ArabicDialect.Iraqi => "شلونك؟ أريد أحجيلك شكو ماكو، اليوم جان خوش يوم.",
		ArabicDialect.Maghrebi => "لاباس عليك؟ بغيت نقولك واحد الحاجة، اليوم كان مزيان بزاف.",
		_ => "مرحباً، أود أن أخبرك بما حدث اليوم، فقد كان يوماً جميلاً.",
	};

	/// <param name="languageCode">The language the text should be in: "ar" or null adds the dialect sample, any other code leaves it out.</param>
	public static string Build(string? languageCode, ArabicDialect dialect, IEnumerable<string> vocabulary, string? extra)
	{
		var pieces = new List<string>();

		// An unset language still gets the dialect sample, since Arabic is assumed when none is
		// given.
		if (languageCode is "ar" or null)
		{
			pieces.Add(DialectSample(dialect));
			// For Levantine add the everyday words so شو / كتير are likelier than the formal ones.
			if (dialect == ArabicDialect.Levantine)
			{
				pieces.Add("هيك، مشان، قديش، إيمت، وين، هاد، هي، شي، شوي، كمان، تعا، روح، بلكي، مزبوط، خلص، رح، عم، بدك، منيح، كتير.");
			}
		}

		if (!string.IsNullOrWhiteSpace(extra))
			pieces.Add(extra.Trim());

		// At most 60 non-blank terms are added, in the order given, after the sample and extra
		// text, so the 600-character cut trims them first.
		var names = vocabulary.Where(t => !string.IsNullOrWhiteSpace(t)).Take(60).ToList();
		if (names.Count > 0)
			pieces.Add(string.Join(", ", names) + ".");

		var prompt = string.Join(" ", pieces);
		// The cut is by UTF-16 char count and may split a word or a surrogate pair.
		return prompt.Length <= MaxPromptChars ? prompt : prompt[..MaxPromptChars];
	}
}
