/*
 * Supplies the theme and language dropdown choices and runs the tray icon. ShellChoice pairs a
 * stored value with a label that is translated each time its text is asked for. ShellTray owns a
 * NotifyIcon whose context menu is emptied and rebuilt from the running modules on every opening,
 * then translated. Menu actions go to the open and quit callbacks given to the constructor, or
 * straight to the modules. SetBusy drives a 450 ms timer that swaps between the plain icon and a
 * badged copy drawn once at construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Ralrorex.Calls.App;
using Ralrorex.Flow.App;
using Ralrorex.Chat.App;
using Ralrorex.Media.App;
using Ralrorex.Monitor.App;
using Ralrorex.Note.App;
using Ralrorex.Shots.App;
using Ralrorex.Snap.App;
using Ralrorex.Letters.App;
using Ralrorex.Write.App;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;

namespace Ralrorex.Shell;

/// <summary>A choice in a dropdown: what to store, and what to show.</summary>
public sealed record ShellChoice(object Value, string Label)
{
    /// <summary>
    /// The Label stays as written and only the returned text is translated, so the stored Value
    /// never depends on the language.
    /// </summary>
    public override string ToString() => UiText.T(Label);   // WPF shows the dropdown's text as-is — it does not translate it
}

public static class ShellChoices
{
    /// <summary>
    /// Value is what the settings keep; Label is the English key handed to UiText.T.
    /// </summary>
    public static IReadOnlyList<ShellChoice> Themes { get; } = new[]
    {
        new ShellChoice(ThemeChoice.Dark, "Dark"),
        new ShellChoice(ThemeChoice.Light, "Light"),
        new ShellChoice(ThemeChoice.System, "Follow Windows")
    };

    public static IReadOnlyList<ShellChoice> Languages { get; } = new[]
    {
        new ShellChoice(LanguageChoice.English, "English"),
        new ShellChoice(LanguageChoice.Arabic, "العربية"),
        new ShellChoice(LanguageChoice.German, "Deutsch"),
        new ShellChoice(LanguageChoice.System, "Follow Windows")
    };
}

internal sealed class ShellTray : IDisposable
{
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private readonly Icon _normal, _busy;
    /// <summary>
    /// Runs only between Start and Stop in SetBusy (or Stop in Dispose); each tick swaps the icon,
    /// so one full blink takes 900 ms.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _pulse = new()
        { Interval = TimeSpan.FromMilliseconds(450) };
    private bool _pulseOn;
    private readonly Action<string?> _open;
    private readonly Action _quit;

    public ShellTray(Action<string?> open, Action quit)
    {
        _open = open;
        _quit = quit;
        // The icon is read from the application's packed resources at the system's small icon
        // size, the size the tray shows.
        _normal = new Icon(System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/app.ico"))!.Stream, System.Windows.Forms.SystemInformation.SmallIconSize);
        _busy = MakeBusyIcon(_normal);

        _icon = new System.Windows.Forms.NotifyIcon { Icon = _normal, Text = "Ralrorex", Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip() };
        // Rebuilt on every opening, so it follows the running modules, their state and the language.
        _icon.ContextMenuStrip.Opening += (_, _) => BuildMenu();
        // Only a left click opens the main window; null asks for no particular page, unlike the
        // page keys the menu items pass.
        _icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) _open(null); };
        _pulse.Tick += (_, _) =>
        {
            // Alternates between the normal and the badged icon.
            _pulseOn = !_pulseOn;
            _icon.Icon = _pulseOn ? _busy : _normal;
        };
    }

    /// <summary>Shows in the tray that snaps are still being worked on.</summary>
    public void SetBusy(int pending)
    {
        // Zero or any negative count counts as idle.
        if (pending > 0)
        {
            _icon.Text = pending == 1 ? UiText.T("Ralrorex — working on 1 snap…")
                                      : UiText.F("Ralrorex — working on {0} snaps…", pending);
            // Checking IsEnabled means that while it already pulses, a new count only changes the
            // caption.
            if (!_pulse.IsEnabled) _pulse.Start();
        }
        else
        {
            // Stopping the timer alone could leave the badged icon showing, so the plain icon and
            // caption are restored here.
            _pulse.Stop();
            _icon.Icon = _normal;
            _icon.Text = "Ralrorex";
        }
    }

    public void ShowBalloon(string title, string text)
    {
        _icon.BalloonTipTitle = title;
        _icon.BalloonTipText = text;
        // 4000 is the timeout in milliseconds passed to Windows Forms.
        _icon.ShowBalloonTip(4000);
    }

    public void Dispose()
    {
        _pulse.Stop();
        // Hiding before disposal takes the icon out of the tray at once.
        _icon.Visible = false;
        _icon.Dispose();
        _busy.Dispose();
    }

    private void BuildMenu()
    {
        var m = _icon.ContextMenuStrip!;
        // Clearing first means each opening starts empty, so the items of a module that has
        // stopped are gone.
        m.Items.Clear();
        m.Items.Add("Open Ralrorex", null, (_, _) => _open(null));
        if (SnapModule.IsRunning)
        {
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            m.Items.Add($"Snap now    {SnapModule.HotkeyText}", null, (_, _) => SnapModule.SnapNow());
        }
        if (WriteModule.IsRunning)
        {
            // Write shares Snap's group: it adds a separator only when Snap did not. Letters and
            // Calls follow the same rule after Note.
            if (!SnapModule.IsRunning) m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            m.Items.Add($"Write…    {WriteModule.HotkeyText}", null, (_, _) => WriteModule.OpenAsync());
        }
        if (FlowModule.IsRunning)
        {
            var settings = FlowModule.Host.Settings;
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            // One item per profile, with its hotkey; clicking turns the profile on or off.
            foreach (var profile in settings.Profiles)
            {
                var item = new System.Windows.Forms.ToolStripMenuItem(profile.Name + "    " + profile.HotkeyText)
                    { Checked = profile.Enabled };
                var captured = profile;
                // Clicking flips Enabled on the live profile in FlowModule's settings; the
                // checkmark shows the new state at the next opening, since the menu is rebuilt.
                item.Click += (_, _) => captured.Enabled = !captured.Enabled;
                m.Items.Add(item);
            }
            var pause = new System.Windows.Forms.ToolStripMenuItem("Pause dictation")
                { Checked = settings.General.Paused };
            pause.Click += (_, _) => settings.General.Paused = !settings.General.Paused;
            m.Items.Add(pause);
        }
        if (ShotsModule.IsRunning)
        {
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            m.Items.Add($"Study shot    {ShotsModule.CaptureHotkeyText}", null, (_, _) => ShotsModule.Capture());
            m.Items.Add($"Quick shot of the last area    {ShotsModule.QuickHotkeyText}", null, (_, _) => ShotsModule.QuickCapture());
            m.Items.Add("Ralrorex Shot — shots and review", null, (_, _) => ShotsModule.Open());
        }
        if (NoteModule.IsRunning)
        {
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            m.Items.Add("Ralrorex Note", null, (_, _) => NoteModule.Open());
            var noteLabel = NoteModule.Settings.NewNoteHotkeyEnabled
                ? $"New note    {NoteModule.HotkeyText}" : "New note";
            m.Items.Add(noteLabel, null, (_, _) => NoteModule.NewNote());
        }
        if (LettersModule.IsRunning)
        {
            if (!NoteModule.IsRunning) m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            m.Items.Add("Letters", null, (_, _) => _open("letters.inbox"));
        }
        if (CallsModule.IsRunning)
        {
            if (!NoteModule.IsRunning && !LettersModule.IsRunning)
                m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            m.Items.Add(CallsModule.InCall ? "Show the call interpreter" : "Interpret a call", null,
                (_, _) => CallsModule.OpenWindow(startListening: true));
        }

        // Appends the recording hotkey after four spaces only when a hotkey exists and is enabled;
        // otherwise the bare caption is returned.
        string MediaLabel(string text)
        {
            var h = MediaModule.Hotkey;
            return h is { Enabled: true } ? $"{text}    {h.Text}" : text;
        }
        if (MonitorModule.IsRunning)
        {
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            var overlayHotkey = MonitorModule.OverlayHotkey;
            m.Items.Add((MonitorModule.IsOverlayVisible ? "Hide the overlay" : "Show the overlay (FPS, CPU, GPU)")
                + (overlayHotkey is { Enabled: true } ? $"    {overlayHotkey.Text}" : string.Empty), null,
                (_, _) => MonitorModule.ToggleOverlay());
            m.Items.Add("Monitor…", null, (_, _) => _open("monitor.home"));
        }
        if (ChatModule.IsRunning)
        {
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            var chatHotkey = ChatModule.Hotkey;
            m.Items.Add("Ralrorex Chat"
                + (chatHotkey is { Enabled: true } ? $"    {chatHotkey.Text}" : string.Empty), null,
                (_, _) => ChatModule.Open());
        }
        if (MediaModule.IsRunning)
        {
            m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            if (MediaModule.IsRecording)
                m.Items.Add(MediaLabel("■ Stop recording"), null, (_, _) => MediaModule.StopRecordingAsync(surface: true));
            else m.Items.Add(MediaLabel("Record the screen"), null, (_, _) => MediaModule.StartRecordingScreen());
            m.Items.Add("Transcribe a file…", null, (_, _) => _open("media.transcribe"));
        }
        // These closing items appear on every build, whichever modules run.
        m.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        m.Items.Add("History", null, (_, _) => _open("history"));
        m.Items.Add("Settings", null, (_, _) => _open("ralrorex.general"));
        m.Items.Add("Quit Ralrorex", null, (_, _) => _quit());
        // Localize runs last so it reaches every item, the fixed ones included.
        Localize(m);
    }

    /// <summary>The menu's captions — including the hotkey after each, joined by four spaces — in the chosen language.</summary>
    private static void Localize(System.Windows.Forms.ContextMenuStrip menu)
    {
        if (UiText.IsEnglish) return;
        // Right-to-left layout is set only for languages other than English, because English
        // returns above.
        menu.RightToLeft = UiText.IsRightToLeft ? System.Windows.Forms.RightToLeft.Yes : System.Windows.Forms.RightToLeft.No;
        foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
        {
            var text = item.Text ?? string.Empty;
            // Example: "Snap now    X" has its gap at index 8, so "Snap now" is translated and "
            // X" is kept. Captions with a hotkey must use exactly this four-space gap.
            var gap = text.IndexOf("    ", StringComparison.Ordinal);   // the hotkey, untranslated
            item.Text = gap < 0 ? UiText.T(text) : UiText.T(text[..gap]) + text[gap..];
        }
    }

    /// <summary>The same icon with a small teal badge — work in progress, at a glance.</summary>
    private static Icon MakeBusyIcon(Icon baseIcon)
    {
        using var bmp = baseIcon.ToBitmap();
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The badge diameter is 9/16 of the width and at least 6 pixels: a 16-pixel icon gives
            // 9, a 32-pixel icon 18.
            int d = Math.Max(6, bmp.Width * 9 / 16);
            using var badge = new SolidBrush(Color.FromArgb(0x22, 0xD3, 0xEE));
            // The rim width scales with the icon: 1 pixel at 16, 2 at 32.
            using var rim = new Pen(Color.FromArgb(0x0B, 0x10, 0x20), Math.Max(1, bmp.Width / 16f));
            // Placed at width − d with size d − 1, the badge sits in the bottom-right corner
            // inside the bitmap; at 16 pixels it spans 7 to 15.
            g.FillEllipse(badge, bmp.Width - d, bmp.Height - d, d - 1, d - 1);
            g.DrawEllipse(rim, bmp.Width - d, bmp.Height - d, d - 1, d - 1);
        }
        // The badged bitmap becomes an icon through its HICON; the bitmap itself is disposed when
        // the method returns.
        return Icon.FromHandle(bmp.GetHicon());
    }
}
