using System.Collections.ObjectModel;
using Ralrorex.Shared;

namespace Ralrorex.Write.Core;

/// <summary>Everything the writing tools remember between runs.</summary>
public sealed class WriteSettings : ObservableObject
{
    /// <summary>Ctrl+Alt+W opens the palette.</summary>
    public static GlobalHotkey DefaultHotkey { get; } = new(0x57 /* W */, KeyModifiers.Ctrl | KeyModifiers.Alt);

    /// <summary>The settings in the file, or the defaults when it is missing or broken.</summary>
    public static WriteSettings Load(string file) => JsonFile.LoadOrDefault(file, () => new WriteSettings());

    public void Save(string file) => JsonFile.Save(file, this);

    public GlobalHotkey Hotkey { get => _hotkey; set => Set(ref _hotkey, value ?? DefaultHotkey); }

    public WriteModelSource ModelSource { get => _modelSource; set => Set(ref _modelSource, value); }

    /// <summary>The GGUF file used when the source is <see cref="WriteModelSource.File"/>.</summary>
    public string ModelPath { get => _modelPath; set => Set(ref _modelPath, value ?? string.Empty); }

    /// <summary>The online model reference used when the source is <see cref="WriteModelSource.Online"/>.</summary>
    public string OnlineModel { get => _onlineModel; set => Set(ref _onlineModel, value ?? string.Empty); }

    public bool UseGpu { get => _useGpu; set => Set(ref _useGpu, value); }

    /// <summary>Release Write's own model after this many idle minutes (0 = never).</summary>
    public int UnloadAfterMinutes { get => _unloadAfterMinutes; set => Set(ref _unloadAfterMinutes, value); }

    public bool KeepHistory { get => _keepHistory; set => Set(ref _keepHistory, value); }

    public int HistoryLimit { get => _historyLimit; set => Set(ref _historyLimit, value); }

    public ObservableCollection<CustomAction> CustomActions { get; set; } = [];

    private GlobalHotkey _hotkey = DefaultHotkey;
    private WriteModelSource _modelSource = WriteModelSource.Auto;
    private string _modelPath = string.Empty;
    private string _onlineModel = string.Empty;
    private bool _useGpu = true;
    private int _unloadAfterMinutes = 10;
    private bool _keepHistory = true;
    private int _historyLimit = 200;
}
