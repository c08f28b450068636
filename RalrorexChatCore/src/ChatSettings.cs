using Ralrorex.Shared;

namespace Ralrorex.Chat.Core;

/// <summary>Everything the chat window remembers between runs.</summary>
public sealed class ChatSettings : ObservableObject
{
    /// <summary>
    /// 0x20 is the virtual-key code for Space.
    /// </summary>
    public static GlobalHotkey DefaultHotkey { get; } = new(0x20 /* Space */, KeyModifiers.Control | KeyModifiers.Alt);

    /// <summary>Window toggle. Defaults to <b>Ctrl+Alt+Space</b>.</summary>
    public GlobalHotkey Hotkey { get => _hotkey; set => Set(ref _hotkey, value ?? DefaultHotkey); }

    /// <summary>Off if the combination turns out to be taken after all.</summary>
    public bool HotkeyEnabled { get => _hotkeyEnabled; set => Set(ref _hotkeyEnabled, value); }

    /// <summary>Local model file.</summary>
    public string ModelPath { get => _modelPath; set => Set(ref _modelPath, value ?? string.Empty); }

    /// <summary>Context size the local model was loaded with — 4K/16K, 8K unless picked otherwise. Applies on the next load.</summary>
    public int ContextSize { get => _contextSize; set => Set(ref _contextSize, value is 4096 or 16384 ? value : 8192); }

    private int _contextSize = 8192;

    /// <summary>Model id used when a message is answered by the online service.</summary>
    public string OnlineModel { get => _onlineModel; set => Set(ref _onlineModel, value ?? string.Empty); }

    /// <summary>Release the local model after this many idle minutes (0 = never, until the chat closes).</summary>
    public int UnloadAfterMinutes { get => _unloadAfterMinutes; set => Set(ref _unloadAfterMinutes, Math.Clamp(value, 0, 1440)); }

    /// <summary>
    /// Saved with the settings so that older files can be recognised when the format changes.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    private string _modelPath = string.Empty;
    private string _onlineModel = string.Empty;
    private int _unloadAfterMinutes = 10;
    private GlobalHotkey _hotkey = DefaultHotkey;
    private bool _hotkeyEnabled = true;
}
