using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

using Ralrorex.Flow.App.Services;
using Ralrorex.Shared;

namespace Ralrorex.Write.App.Services;

/// <summary>
/// Copies whatever is selected in the window the person is working in, so a writing tool can work on it
/// without the person having to copy it first. It reuses flow's copy mechanism: copy, watch the
/// clipboard sequence number, read, put back what was there.
/// </summary>
internal static partial class SelectionGrabber
{
    /// <summary>In consoles Ctrl+C sends an interrupt to the program inside.</summary>
    private static readonly string[] TerminalClasses =
    [
        "ConsoleWindowClass",          // conhost
        "CASCADIA_HOSTING_WINDOW_CLASS", // Windows Terminal
        "PseudoConsoleWindow",
        "mintty"
    ];

    [LibraryImport("user32.dll")]
    private static partial uint GetClipboardSequenceNumber();

    [LibraryImport("user32.dll")]
    private static partial nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hWnd, StringBuilder lpClassName, int nMaxCount);

    /// <summary>The window in front right now.</summary>
    public static nint ForegroundWindow() => GetForegroundWindow();

    /// <summary>
    /// A zero handle, or a class name that cannot be read, counts as not a terminal; names are
    /// compared ignoring case.
    /// </summary>
    public static bool IsTerminal(nint window)
    {
        if (window == nint.Zero)
        {
            return false;
        }

        StringBuilder name = new(256);

        return GetClassName(window, name, name.Capacity) > 0 &&
               ((ReadOnlySpan<string>)TerminalClasses).Contains(name.ToString(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The selected text of <paramref name="window"/>, or empty when nothing could be read.</summary>
    public static async Task<string> CopySelectionAsync(nint window)
    {
        // Terminals are skipped because Ctrl+C there interrupts the running program instead of
        // copying.
        if (window == nint.Zero || IsTerminal(window))
        {
            return string.Empty;
        }

        // Ctrl+C sent while Ctrl is still down is not Ctrl+C.
        await TextInserter.WaitForModifiersReleasedAsync(TimeSpan.FromMilliseconds(1500));

        // The backup and the sequence number are both taken before Ctrl+C, so any change after
        // this point is the copy.
        var backup = TextInserter.TryBackupClipboard();
        var before = GetClipboardSequenceNumber();

        TextInserter.SendCtrlC();

        string text = string.Empty;
        var changed = false;

        // Polls up to 30 times at 20 ms, about 600 ms. If the clipboard never changes, nothing was
        // copied, and empty is returned without touching it.
        for (var i = 0; i < 30; i++)
        {
            await Task.Delay(20);

            if (GetClipboardSequenceNumber() != before)
            {
                changed = true;
                // Short pause after the change is seen, before reading.
                await Task.Delay(30);
                text = ReadText();
                break;
            }
        }

        // Restore only when the copy changed the clipboard; otherwise what the person had is still
        // there.
        if (changed)
        {
            Restore(backup);
        }

        return text;
    }

    private static string ReadText()
    {
        // Another program can hold the clipboard open. Up to 5 tries, 25 ms apart, blocking this
        // thread; then empty.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : string.Empty;
            }
            catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException)
            {
                Thread.Sleep(25);
            }
        }

        return string.Empty;
    }

    private static void Restore(IDataObject? backup)
    {
        try
        {
            // With no backup, the copied selection is cleared rather than left on the clipboard.
            if (backup is null)
            {
                System.Windows.Clipboard.Clear();
            }
            else
            {
                // copy: true keeps the restored data on the clipboard after this process exits.
                System.Windows.Clipboard.SetDataObject(backup, copy: true);
            }
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or System.Runtime.InteropServices.ExternalException)
        {
            // A failed restore is only logged; the selection that was read is still returned.
            Log.Warn("Could not restore the clipboard after reading the selection", ex);
        }
    }
}
