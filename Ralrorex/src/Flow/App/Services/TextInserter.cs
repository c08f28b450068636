using System.Runtime.InteropServices;
using System.Windows;
using Ralrorex.Flow.App.Native;
using Ralrorex.Flow.Core.Settings;
using Ralrorex.Shared;

namespace Ralrorex.Flow.App.Services;

/// <summary>
/// Puts text into whatever app has the focus: pasted through the clipboard (Ctrl+V, then the
/// previous clipboard back) or typed as Unicode keystrokes. Runs on the UI thread, which owns the
/// clipboard calls.
/// </summary>
public static class TextInserter
{
    public static async Task InsertAsync(string text, InsertMethod method, bool restoreClipboard)
    {
        // Ctrl+V sent while the push-to-talk keys are still held would be another shortcut.
        await WaitForModifiersReleasedAsync(TimeSpan.FromSeconds(2));

        if (method == InsertMethod.Type)
        {
            NativeMethods.TypeText(text);
            return;
        }

        var backup = restoreClipboard ? TryBackupClipboard() : null;
        await SetClipboardTextAsync(text);
        var ours = NativeMethods.GetClipboardSequenceNumber();
        NativeMethods.SendChord(NativeMethods.VK_CONTROL, 0x56); // V

        if (!restoreClipboard) return;
        // The target reads the clipboard when it handles the paste, a moment later.
        await Task.Delay(300);
        // Restored only while the clipboard still holds the dictation: a copy made since wins.
        if (backup is null || NativeMethods.GetClipboardSequenceNumber() != ours) return;
        try { Clipboard.SetDataObject(backup, copy: true); }
        catch (ExternalException ex) { Log.Warn("Restoring the clipboard failed", ex); }
    }

    /// <summary>Waits until Ctrl, Shift, Alt and Win are all up, or <paramref name="timeout"/> has passed.</summary>
    public static async Task WaitForModifiersReleasedAsync(TimeSpan timeout)
    {
        var end = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < end && (NativeMethods.IsKeyDown(NativeMethods.VK_CONTROL) || NativeMethods.IsKeyDown(NativeMethods.VK_SHIFT)
               || NativeMethods.IsKeyDown(NativeMethods.VK_MENU) || NativeMethods.IsKeyDown(NativeMethods.VK_LWIN) || NativeMethods.IsKeyDown(NativeMethods.VK_RWIN)))
            await Task.Delay(15);
    }

    /// <summary>A copy of everything on the clipboard, or null when it is empty or cannot be read.</summary>
    public static IDataObject? TryBackupClipboard()
    {
        try
        {
            if (Clipboard.GetDataObject() is not { } current) return null;
            var copy = new DataObject();
            foreach (var format in current.GetFormats(autoConvert: false))
            {
                // Some formats only exist as promises of the program that put them there.
                try { if (current.GetData(format, autoConvert: false) is { } data) copy.SetData(format, data, autoConvert: false); }
                catch (Exception ex) when (ex is ExternalException or OutOfMemoryException) { }
            }
            return copy.GetFormats().Length == 0 ? null : copy;
        }
        catch (ExternalException ex)
        {
            Log.Warn("Reading the clipboard failed", ex);
            return null;
        }
    }

    public static void SendCtrlC() => NativeMethods.SendChord(NativeMethods.VK_CONTROL, 0x43); // C

    private static async Task SetClipboardTextAsync(string text)
    {
        // Another program may hold the clipboard open for a moment.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), copy: true);
                return;
            }
            catch (ExternalException) when (attempt < 5)
            {
                await Task.Delay(40);
            }
        }
    }
}
