using System.Windows;
using System.Windows.Input;
using Ralrorex.Flow.Core.Hotkeys;

namespace Ralrorex.Flow.App.UI;

/// <summary>
/// Captures a push-to-talk key from the keyboard hook rather than from WPF, so a modifier alone
/// (Right Ctrl) can be chosen. Dictation is suspended while the window is open. The last key
/// pressed is the one held to talk; the keys already held with it are its modifiers.
/// </summary>
public partial class HotkeyCaptureWindow : Window
{
    private readonly HashSet<int> _held = [];
    private readonly IDisposable _suspended;
    private HotkeyBinding? _candidate;

    public HotkeyCaptureWindow()
    {
        InitializeComponent();
        var controller = FlowModule.Controller ?? throw new InvalidOperationException("Talk Flow is turned off.");
        _suspended = controller.Suspend();
        controller.RawKey += OnRawKey;
        Closed += delegate
        {
            controller.RawKey -= OnRawKey;
            _suspended.Dispose();
        };
    }

    /// <summary>The chosen binding; read it when the dialog returns true.</summary>
    public HotkeyBinding? Result { get; private set; }

    private void OnRawKey(int vk, bool down)
    {
        if (down)
        {
            if (!_held.Add(vk)) return; // auto-repeat
            var modifiers = ModifierSet.None;
            foreach (var key in _held)
                if (key != vk) modifiers |= HotkeyBinding.ModifierOf(key);
            _candidate = new HotkeyBinding(vk, modifiers);
            Preview.Text = _candidate.ToString();
            return;
        }

        _held.Remove(vk);
        // The combination is taken once every key is up again.
        if (_held.Count == 0 && _candidate is { IsValid: true })
        {
            Result = _candidate;
            OkButton.IsEnabled = true;
        }
    }

    // The keys are read from the hook; WPF must not act on them (Alt opening menus, Enter, Escape).
    private void OnPreviewKey(object sender, KeyEventArgs e) => e.Handled = true;

    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
