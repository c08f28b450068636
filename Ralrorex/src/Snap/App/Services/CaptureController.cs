using System.Drawing;
using System.IO;
using System.Windows;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shared.Platform;
using Ralrorex.Snap.App.UI;
using Ralrorex.Snap.Core.Jobs;
using Ralrorex.Snap.Core.Settings;

namespace Ralrorex.Snap.App.Services;

/// <summary>
/// What happens when someone drags out an area, either to act on it or to
/// keep it for later.
/// </summary>
internal sealed class CaptureController
{
    private readonly AppHost _host;
    private List<OverlayWindow>? _overlays;
    private List<MonitorShot>? _shots;

    public CaptureController(AppHost host) => _host = host;

    public bool IsCapturing => _overlays != null;

    /// <summary>Reports an outcome: title, detail, a path to open, and whether it failed.</summary>
    public event Action<string, string, string?, bool>? Notice;

    public void Start()
    {
        // A second hotkey press during a capture is ignored rather than stacking overlays.
        if (IsCapturing) return;

        // All monitors are captured before any overlay is shown, so the overlays never appear in
        // the shots.
        try { _shots = ScreenCapture.CaptureAll(); }
        catch (Exception ex)
        {
            Log.Error("Screen capture failed", ex);
            return;
        }

        _overlays = [];
        foreach (var shot in _shots)
        {
            var window = new OverlayWindow(shot);
            window.Chosen += OnChosen;
            window.OutputRequested += OnOutput;
            window.RecordRequested += OnRecord;
            window.Cancelled += Close;
            _overlays.Add(window);
            window.Show();
        }

        // Put the cursor on the monitor it is already over.
        var cursor = System.Windows.Forms.Cursor.Position;
        // Falls back to the first overlay when the cursor is on no captured monitor.
        var active = _overlays.FirstOrDefault(o => o.ShotData.Bounds.Contains(cursor)) ?? _overlays[0];
        active.FocusOverlay();
    }

    private void OnChosen(OverlayWindow overlay, SnapAction action, byte[] png, System.Drawing.Size size)
    {
        // Overlays close and shots are disposed before the job is queued; the job keeps only the
        // PNG bytes.
        Close();
        _host.Queue.Enqueue(new SnapJob
        {
            Action = action,
            ImagePng = png,
            Width = size.Width,
            Height = size.Height,
        });

        // Bring the model into memory while the prompt is being typed.
        if (action != SnapAction.Copy && _host.Settings.Vision.IsReady) _ = WarmUpAsync();
    }

    private void OnRecord(OverlayWindow overlay, System.Drawing.Rectangle area)
    {
        Close();
        // Deferred at background priority so the overlays are gone from screen before recording of
        // the area begins.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
            () =>
            {
                var failure = SnapModule.RecordHandler?.Invoke(area);
                // The handler returns null on success or a message to show; a missing handler
                // counts as success.
                if (failure != null) Notice?.Invoke("Recording could not start", failure, null, true);
            });
    }

    private void OnOutput(OverlayWindow overlay, OverlayOutput output, byte[] png)
    {
        Close();
        try
        {
            // Image and chat outputs hand the PNG off and report nothing here.
            if (output == OverlayOutput.ImageAi)
            {
                SnapModule.ImageAiHandler?.Invoke(png);
                return;
            }
            if (output == OverlayOutput.Chat)
            {
                SnapModule.ChatHandler?.Invoke(png);
                return;
            }

            if (output == OverlayOutput.Copy)
            {
                var copied = ClipboardHelper.TrySetImage(ImageTools.Decode(png), png);
                Notice?.Invoke(
                    copied ? "Image copied" : "Could not copy the image",
                    copied ? "Paste it anywhere with Ctrl + V." : "Another app is holding the clipboard.",
                    null,
                    !copied);
                return;
            }

            // Reached for every output not handled above; a null path means the save dialog was
            // cancelled, which is not reported.
            var path = SaveImage(png);
            if (path != null)
                Notice?.Invoke("Image saved", Path.GetFileName(path), path, false);
        }
        catch (Exception ex)
        {
            // Only Copy gets its own message; any other failure is reported as a save failure.
            Log.Error($"{output} image failed", ex);
            Notice?.Invoke(
                output == OverlayOutput.Copy ? "Could not copy the image" : "Could not save the image",
                ex.Message, null, true);
        }
    }

    /// <summary>Saves the selection under the user's folder; returns the path or null.</summary>
    private string? SaveImage(byte[] png)
    {
        var general = _host.Settings.General;
        var folder = general.EffectiveSaveFolder;
        Directory.CreateDirectory(folder);

        var suggested = GeneralSettings.NewFileName(DateTime.Now);
        string path;

        if (general.AskWhereToSave)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = UiText.T("Save screenshot"),
                InitialDirectory = folder,
                FileName = suggested,
                DefaultExt = ".png",
                Filter = "PNG image (*.png)|*.png",
                AddExtension = true,
            };
            if (dialog.ShowDialog() != true) return null;
            path = dialog.FileName;
        }
        else
        {
            // Never overwrite: "Screenshot" then "Screenshot (2)".
            path = Path.Combine(folder, suggested);
            // Starts at 2, so "name.png" is followed by "name (2).png", "name (3).png"; assumes
            // the suggested name ends in .png.
            for (var n = 2; File.Exists(path); n++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(suggested) + $" ({n}).png");
        }

        // An existing file is replaced only when the user picked it in the dialog.
        File.WriteAllBytes(path, png);
        Log.Info("Saved screenshot " + path);
        return path;
    }

    private async Task WarmUpAsync()
    {
        try { await _host.Vision.WarmUpAsync(CancellationToken.None); }
        catch (Exception ex) { Log.Warn("Vision warm-up failed", ex); }
    }

    private void Close()
    {
        // Safe to call when nothing is open: both lists are null after a previous close.
        foreach (var o in _overlays ?? [])
            o.Close();
        foreach (var shot in _shots ?? [])
            shot.Dispose();
        _overlays = null;
        _shots = null;
    }
}

/// <summary>Writes to the clipboard, tolerating another app holding it open.</summary>
internal static class ClipboardHelper
{
    public static bool TrySetText(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Other apps hold the clipboard open often enough that several tries
        // are cheaper than asking the user to press Copy again.
        for (var i = 0; i < 10; i++)
        {
            try
            {
                // Unicode, not the legacy ANSI text format: a recognised
                // screen can be full of Greek, mathematics or Japanese, and
                // the legacy format drops the rest.
                System.Windows.Clipboard.SetDataObject(
                    new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, text), true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(25); }
        }
        // Empty text also returns false, without touching the clipboard.
        return false;
    }

    /// <summary>
    /// Puts a decoded image on the clipboard both as a bitmap and, when
    /// given, as PNG.
    /// </summary>
    public static bool TrySetImage(System.Windows.Media.Imaging.BitmapSource image, byte[]? png = null)
    {
        for (var i = 0; i < 10; i++)
        {
            try
            {
                var data = new System.Windows.DataObject();
                data.SetImage(image);
                // The PNG copy keeps transparency for apps that read that format; the bitmap form
                // serves the rest.
                if (png != null) data.SetData("PNG", new MemoryStream(png), false);
                System.Windows.Clipboard.SetDataObject(data, true);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException) { Thread.Sleep(25); }
        }
        return false;
    }
}
