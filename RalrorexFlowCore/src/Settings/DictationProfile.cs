using System.Collections.Generic;
using System.Text.Json.Serialization;

using Ralrorex.Flow.Core.Hotkeys;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Shared;

namespace Ralrorex.Flow.Core.Settings;

/// <summary>
/// A dictation profile pairs a hotkey with a source language and a transformation: one key transcribes
/// Arabic, another transcribes Arabic and outputs English, and so on.
/// </summary>
public sealed class DictationProfile : ObservableObject
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id without hyphens; deserialization and Clone
    /// overwrite it with the stored value.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    private string _name = "New profile";
    /// <summary>Display name shown in the profile editor and tray menu.</summary>
    public string Name
    {
        get => _name;
        set => Set(ref _name, value);
    }

    private HotkeyBinding _hotkey = new(0, ModifierSet.None);
    /// <summary>The shortcut that starts and stops dictation for this profile.</summary>
    public HotkeyBinding Hotkey
    {
        get => _hotkey;
        set
        {
            // Set returns true only when the value changed, so the dependent HotkeyText
            // notification fires only on a real change.
            if (Set(ref _hotkey, value))
                OnPropertyChanged(nameof(HotkeyText));
        }
    }

    private SpokenLanguage _spoken = SpokenLanguage.Arabic;
    /// <summary>Language the user speaks into the microphone.</summary>
    public SpokenLanguage Spoken
    {
        get => _spoken;
        set
        {
            if (Set(ref _spoken, value))
                OnPropertyChanged(nameof(Summary));
        }
    }

    private OutputLanguage _output = OutputLanguage.SameAsSpoken;
    /// <summary>Language of the inserted text — equal to <see cref="Spoken"/> for plain transcription.</summary>
    public OutputLanguage Output
    {
        get => _output;
        set
        {
            // Output feeds both Summary and Translates, so both are re-announced together.
            if (Set(ref _output, value))
            {
                OnPropertyChanged(nameof(Summary));
                OnPropertyChanged(nameof(Translates));
            }
        }
    }

    private bool _aiCleanup = true;
    /// <summary>Run the AI refinement pass on the transcribed text.</summary>
    public bool AiCleanup
    {
        get => _aiCleanup;
        set => Set(ref _aiCleanup, value);
    }

    private bool _enabled = true;
    /// <summary>Disabled profiles do not respond to their shortcut.</summary>
    public bool Enabled
    {
        get => _enabled;
        set => Set(ref _enabled, value);
    }

    /// <summary>
    /// Computed from other properties, so it is not persisted and is rebuilt after loading.
    /// </summary>
    [JsonIgnore]
    public string HotkeyText => Hotkey.ToString();

    /// <summary>True when the output language differs from the spoken language.</summary>
    [JsonIgnore]
    public bool Translates => TargetCode is { } code && code != LanguageInfo.Code(Spoken);

    /// <summary>Concrete code the finished text is produced in, or null when the target is unavailable.</summary>
    [JsonIgnore]
    public string? TargetCode => LanguageInfo.Code(Output);

    /// <summary>
    /// Falls back to the spoken language when the target is unavailable, so the label always shows
    /// both sides.
    /// </summary>
    [JsonIgnore]
    public string Summary => $"{LanguageInfo.ShortLabel(LanguageInfo.Code(Spoken))} → {LanguageInfo.ShortLabel(TargetCode ?? LanguageInfo.Code(Spoken))}";

    /// <summary>
    /// The copy keeps the same Id, so it stands for the same profile rather than a new one.
    /// </summary>
    public DictationProfile Clone() => new()
    {
        Id = Id,
        Name = Name,
        Hotkey = Hotkey,
        Spoken = Spoken,
        Output = Output,
        AiCleanup = AiCleanup,
        Enabled = Enabled,
    };

    /// <summary>Two ready-to-go profiles so a fresh install works without any configuration.</summary>
    public static List<DictationProfile> CreateDefaults() => [
        new()
        {
            // Each default gets its own generated Id, so calling this twice yields distinct
            // profiles.
            Name = "Arabic → Arabic",
            Hotkey = HotkeyBinding.RightCtrl,
            Spoken = SpokenLanguage.Arabic,
            Output = OutputLanguage.SameAsSpoken,
        },
        new()
        {
            Name = "Arabic → English",
            Hotkey = HotkeyBinding.RightCtrlShift,
            Spoken = SpokenLanguage.Arabic,
            Output = OutputLanguage.English,
        },
    ];
}
