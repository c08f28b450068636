using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Ralrorex.Letters.Core;
using Ralrorex.Shared;

namespace Ralrorex.Letters.App;

/// Owns the "Letters" side mode — letters from authorities, read and explained.
internal static class LettersModule
{
  private static string _folder = string.Empty;
  private static DispatcherTimer? _saveTimer, _reminderTimer;
  private static readonly Dictionary<string, UI.LetterWindow> Windows = new();
  private static Dispatcher? _ui;

  public static LettersSettings? Settings { get; private set; }
  public static LetterStore? Store { get; private set; }
  public static bool IsRunning => Settings != null;

  /// A reminder that a letter is due soon (title, detail).
  public static event System.Action<string, string>? Reminder;

  /// Raised whenever a letter has been updated, so open windows can refresh.
  public static event System.Action<Letter>? LetterUpdated;

  private static string SettingsFile => Path.Combine(_folder, "settings.json");
  private static UI.LetterWindow? Window(string id) => Windows.GetValueOrDefault(id);

  public static string? Start(RalrorexPaths paths)
  {
    _ui = Dispatcher.CurrentDispatcher;
    _folder = paths.LettersDir;
    Directory.CreateDirectory(_folder);

    Settings = LettersSettings.Load(SettingsFile);
    Store = new LetterStore(Path.Combine(_folder, "archive"));
    Log.Info("Letters starting");

    // Every settings change restarts this timer, so a burst of edits ends in a single save 600 ms
    // after the last one.
    _saveTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(600) };
    _saveTimer.Tick += (_, _) => SaveNow();
    Settings.PropertyChanged += (_, _) => MarkDirty();
    Settings.Profile.PropertyChanged += (_, _) => MarkDirty();

    // A letter found on disk mid-processing means Ralrorex stopped before finishing it.
    foreach (var stuck in Store.All().Where(l => l.Status == LetterStatus.Processing))
    {
      // Marking the letter Failed lets the user start it again.
      stuck.Status = LetterStatus.Failed;
      stuck.Error = "Processing was interrupted. Click \"Explain again\".";
      Store.Save(stuck);
    }

    // Remind about deadlines that are close — checked hourly while Ralrorex runs.
    _reminderTimer = new DispatcherTimer { Interval = System.TimeSpan.FromHours(1) };
    _reminderTimer.Tick += (_, _) => CheckReminders();
    _reminderTimer.Start();
    // Runs one check once the UI goes idle after startup, rather than waiting an hour for the
    // first tick.
    _ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, (System.Action)CheckReminders);
    return null;
  }

  public static void SaveNow()
  {
    // Stopping first means an explicit save also cancels a pending debounced save.
    _saveTimer?.Stop();
    if (!IsRunning) return;
    try { Settings!.Save(SettingsFile); }
    catch (System.Exception ex) { Log.Warn("Saving Letters settings failed", ex); }
  }

  public static void Stop()
  {
    if (!IsRunning) return;
    // The list is copied first because closing a window removes it from Windows through its Closed
    // handler.
    foreach (var window in Windows.Values.ToList()) window.Close();
    _reminderTimer?.Stop();
    SaveNow();
    Services.LetterAssistant.Unload();
    // IsRunning depends on Settings, so clearing it last makes later SaveNow and CheckReminders
    // calls do nothing.
    Settings = null;
  }

  /// Imports a letter from a file (PDF, image or text), reads it, and explains it.
  public static Letter ImportFile(string path)
  {
    var letter = Store!.Create(path, "");
    Open(letter);
    _ = ProcessAsync(letter, path);
    return letter;
  }

  /// Imports pasted text.
  public static Letter ImportText(string text)
  {
    var letter = Store!.Create(null, text.Trim());
    letter.TextSource = "Pasted text";
    Store.Save(letter);
    Open(letter);
    _ = ProcessAsync(letter, null);
    return letter;
  }

  /// Imports an image straight from the clipboard.
  public static Letter ImportImage(byte[] png)
  {
    var letter = Store!.CreateFromImage(png);
    Open(letter);
    _ = ProcessAsync(letter, Store.OriginalPath(letter));
    return letter;
  }

  /// Reads the letter's text (when needed) and asks the model to explain it.
  public static async Task ProcessAsync(Letter letter, string? sourcePath)
  {
    // Progress<T> posts each report on the context that was current when it was created. Messages
    // can then reach the window even when reading continues off the UI thread.
    var progress = new Progress<string>(message => Window(letter.Id)?.ShowProgress(message));
    letter.Status = LetterStatus.Processing;
    letter.Error = null;
    Changed(letter);
    try
    {
      // Pasted text already fills letter.Text, so only letters imported from a file or image are
      // read from their source.
      if (string.IsNullOrWhiteSpace(letter.Text) && sourcePath != null)
      {
        var (text, source) = await Services.LetterReader.ReadAsync(sourcePath, _ui!, progress, System.Threading.CancellationToken.None);
        letter.Text = text.Trim();
        letter.TextSource = source;
        Changed(letter);
      }
      // Fewer than 20 letter characters counts as unreadable, which covers blank scans and text
      // that is mostly digits or symbols. The exception goes to the catch below, which marks the
      // letter Failed.
      if (letter.Text.Count(char.IsLetter) < 20)
        throw new InvalidOperationException("No readable text was found. For a scan or photo, set up a vision model in Snap → Vision models, or install the German OCR language in Windows.");

      ((IProgress<string>)progress).Report("Explaining the letter with " + Services.LetterAssistant.Model().Name + "… (the first time loads the model)");
      await Services.LetterAssistant.AnalyzeAsync(letter, System.Threading.CancellationToken.None);
    }
    catch (System.Exception ex)
    {
      Log.Error("Processing a letter failed", ex);
      letter.Status = LetterStatus.Failed;
      letter.Error = ex.Message;
    }
    // Runs on success and failure alike, so the final status is always saved and reported to open
    // windows.
    Changed(letter);
  }

  public static void Open(Letter letter)
  {
    if (!Windows.TryGetValue(letter.Id, out var window))
    {
      window = new UI.LetterWindow(letter);
      // The entry is removed on close, so opening the same letter later builds a new window.
      window.Closed += (_, _) => Windows.Remove(letter.Id);
      Windows[letter.Id] = window;
    }
    if (!window.IsVisible) window.Show();
    window.Activate();
  }

  public static void Delete(Letter letter)
  {
    Window(letter.Id)?.Close();
    Store!.Delete(letter);
  }

  public static void Save(Letter letter) => Changed(letter);

  private static void Changed(Letter letter)
  {
    Store!.Save(letter);
    LetterUpdated?.Invoke(letter);
  }

  private static void MarkDirty()
  {
    _saveTimer?.Stop();
    _saveTimer?.Start();
  }

  private static void CheckReminders()
  {
    if (!IsRunning) return;
    var today = System.DateOnly.FromDateTime(System.DateTime.Today);
    foreach (var (letter, deadline) in LetterStore.DueSoon(Store!.All(), today, Settings!.ReminderDays))
    {
      // deadline.Date is read without a null check, so every deadline DueSoon yields must carry a
      // date. Zero days reads "today" and one day reads "tomorrow"; a deadline five days off reads
      // "in 5 days".
      var days = deadline.Date!.Value.DayNumber - today.DayNumber;
      var when = days == 0 ? "today" : days == 1 ? "tomorrow" : $"in {days} days";
      Reminder?.Invoke("Deadline " + when + ": " + letter.Title,
        string.IsNullOrWhiteSpace(deadline.What) ? letter.Subject! : deadline.What);
      // RemindedOn is stamped and saved for each letter, so DueSoon can see which letters have
      // already raised a reminder today.
      letter.RemindedOn = today;
      Store.Save(letter);
    }
  }
}
