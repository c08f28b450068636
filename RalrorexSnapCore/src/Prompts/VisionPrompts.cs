using Ralrorex.Snap.Core.Jobs;

namespace Ralrorex.Snap.Core.Prompts;

/// <summary>What the vision model is asked: the instruction, how long the answer may be, and how free.</summary>
public sealed record VisionRequest(string Instruction, int MaxTokens, double Temperature);

/// <summary>Builds the vision model's request for a snap action.</summary>
public static class VisionPrompts
{
    /// <summary>
    /// The request for <paramref name="action"/> on a region of <paramref name="width"/> ×
    /// <paramref name="height"/> pixels: text reading gets room for as much text as the region can
    /// hold; the image prompts use the style <paramref name="styleId"/> (the first style when it is
    /// unknown); <paramref name="arabic"/> asks for the description in Arabic.
    /// </summary>
    public static VisionRequest Build(SnapAction action, PromptLibrary prompts, string styleId, int width, int height, bool arabic)
    {
        var style = prompts.Style(styleId) ?? prompts.Styles.FirstOrDefault();
        string WithStyle(string key) => prompts[key].Replace("{style}", style?.Instructions ?? string.Empty);
        return action switch
        {
            // About one token for every 350 pixels of the region: a full page gets the most room.
            SnapAction.ExtractText or SnapAction.Ocr or SnapAction.Copy =>
                new(prompts["extractText"], Math.Clamp((int)((long)width * height / 350), 256, 4096), 0.1),
            SnapAction.Describe => new(prompts[arabic ? "describeArabic" : "describe"], 700, 0.3),
            SnapAction.WriteMePrompt => new(WithStyle("imagePrompt"), 400, 0.7),
            SnapAction.WriteMePromptArabic => new(WithStyle("imagePromptArabic"), 400, 0.7),
            _ => throw new ArgumentOutOfRangeException(nameof(action), action, null),
        };
    }
}
