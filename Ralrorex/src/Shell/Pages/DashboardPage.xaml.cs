/*
 * Builds a live status summary of every Ralrorex module each time Refresh runs: startup problems,
 * a notice about imported settings, one card per module, the AI models in memory and recent
 * activity. Refresh is the single entry point. It calls one RefreshX method per card, and each
 * checks its module's running flag first, showing an off state and returning early when the module
 * is not running. SetState gives every status chip the same background, and only the text color
 * changes with the brush key. Button handlers either navigate by route key or call into a module
 * directly.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ralrorex.Ai;
using Ralrorex.Calls.App;
using Ralrorex.Letters.App;
using Ralrorex.Flow.App;
using Ralrorex.Flow.Core.Speech;
using Ralrorex.Monitor.Core;
using Ralrorex.Note.App;
using Ralrorex.Shared.Localization;
using Ralrorex.Snap.App;
using Ralrorex.Write.App;

namespace Ralrorex.Shell.Pages;

/// <summary>What every module is doing right now: the one screen that answers "is Ralrorex working?"</summary>
public partial class DashboardPage : UserControl, IRefreshable
{
  /// <summary>
  /// Static, so once the import card is dismissed it stays hidden for every instance of this page
  /// for the rest of the process; nothing here resets it.
  /// </summary>
  static bool _importDismissed;

  public DashboardPage()
  {
    InitializeComponent();
    // The handler is queued through the Dispatcher so Refresh runs on the page's UI thread, and
    // only while the page is visible; a hidden page catches up the next time Refresh is called.
    ActivityFeed.Changed += () => Dispatcher.BeginInvoke(() => { if (IsVisible) Refresh(); });
  }

  public void Refresh()
  {
    // The card appears only when at least one startup problem was recorded, and the problems are
    // separated by blank lines.
    ProblemsCard.Visibility = RalrorexApp.StartupProblems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    ProblemsText.Text = string.Join("\n\n", RalrorexApp.StartupProblems);

    var import = RalrorexApp.Imported;
    // The card needs an import result, something actually imported, and no dismissal; the text
    // below is still updated when dismissed, so it is current if the card shows again.
    ImportCard.Visibility = import != null && import.Any && !_importDismissed ? Visibility.Visible : Visibility.Collapsed;
    if (import != null && import.Any)
    {
      // Flow alone gives "Ralrorex Talk Flow"; the last branch names Snap whenever Flow was not
      // imported.
      var from = import.ImportedFlow && import.ImportedSnap ? "Ralrorex Talk Flow and Ralrorex Snap" : import.ImportedFlow ? "Ralrorex Talk Flow" : "Ralrorex Snap";
      ImportText.Text = $"Your settings, shortcuts, dictionary and history from {from} were copied into Ralrorex, and the models you already downloaded are used as they are. The standalone apps were not changed.";
    }

    RefreshFlow();
    RefreshSnap();
    RefreshWrite();
    RefreshNote();
    RefreshLetters();
    RefreshCalls();
    RefreshMemory();

    var recent = ActivityFeed.Load(null, "", 6);
    Recent.ItemsSource = recent;
    // The empty placeholder shows only when the load returns no entries.
    RecentEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
  }

  void RefreshFlow()
  {
    if (!FlowModule.IsRunning)
    {
      SetState(FlowState, FlowStateText, "Turned off", "RfTextMuted");
      FlowShortcuts.ItemsSource = null;
      FlowModels.Text = UiText.T("Turn Talk Flow on under Ralrorex → General.");
      FlowSetupButton.Visibility = Visibility.Collapsed;
      return;
    }

    var settings = FlowModule.Host.Settings;
    // Dictation counts as ready only if the speech model file exists on disk; whether it is loaded
    // is not checked.
    var dictationReady = File.Exists(settings.Speech.ModelPath);
    // Local shows the model file name only if that file exists, and Online only when the engines
    // supply a text processor. Any other case, including a Local model whose file is missing,
    // reads "no AI model".
    var aiName = settings.Ai.Provider switch
    {
      Flow.Core.Settings.AiProvider.Local when File.Exists(settings.Ai.LocalModelPath) => Path.GetFileNameWithoutExtension(settings.Ai.LocalModelPath),
      Flow.Core.Settings.AiProvider.OllamaServer => "AI server",
      Flow.Core.Settings.AiProvider.Online when FlowModule.Host.Engines.GetTextProcessor() is not null => Online.OnlineAi.Describe(settings.Ai.OnlineModel),
      _ => "no AI model",
    };
    // Only enabled profiles are listed as shortcuts.
    FlowShortcuts.ItemsSource = settings.Profiles.Where(p => p.Enabled).ToList();
    FlowModels.Text = dictationReady
      ? $"Speech: {Path.GetFileNameWithoutExtension(settings.Speech.ModelPath)} · AI: {aiName}"
      : "Choose a speech model to start dictating.";
    FlowSetupButton.Visibility = dictationReady ? Visibility.Collapsed : Visibility.Visible;

    // Paused takes priority over readiness, so a paused module with no speech model still shows
    // "Paused" rather than "Setup needed".
    if (settings.General.Paused)
      SetState(FlowState, FlowStateText, "Paused", "RfWarning");
    else
      SetState(FlowState, FlowStateText, dictationReady ? "Ready" : "Setup needed", dictationReady ? "RfSuccess" : "RfWarning");
  }

  void RefreshSnap()
  {
    if (!SnapModule.IsRunning)
    {
      SetState(SnapState, SnapStateText, "Turned off", "RfTextMuted");
      SnapHotkey.Text = "—";
      SnapModels.Text = UiText.T("Turn Snap on under Ralrorex → General.");
      SnapNowButton.IsEnabled = false;
      return;
    }

    var settings = SnapModule.Host.Settings.Vision;
    SnapHotkey.Text = SnapModule.HotkeyText;
    SnapNowButton.IsEnabled = true;
    // Snap always reports Ready once running; IsReady only changes the model line, because
    // screenshots work without a model.
    SnapModels.Text = settings.IsReady
      ? $"Vision: {Path.GetFileNameWithoutExtension(settings.ModelPath)} · screenshots, copy and save need no model"
      : "Screenshots, drawing, copy, save and Windows OCR work now. AI text, descriptions and prompts need a vision model.";
    SetState(SnapState, SnapStateText, "Ready", "RfSuccess");
  }

  void RefreshWrite()
  {
    if (!WriteModule.IsRunning)
    {
      SetState(WriteState, WriteStateText, "Turned off", "RfTextMuted");
      WriteHotkey.Text = "—";
      WriteModel.Text = UiText.T("Turn Write on under Ralrorex → General.");
      WriteOpenButton.IsEnabled = false;
      return;
    }

    // A null Problem means Resolve found a usable model, named by resolution.Name; anything else
    // shows as setup needed.
    var resolution = WriteModule.Engine.Resolve();
    WriteHotkey.Text = WriteModule.HotkeyText;
    WriteOpenButton.IsEnabled = true;
    WriteModel.Text = resolution.Problem == null ? $"AI: {resolution.Name}" : "Needs an AI model from Talk Flow or Snap.";
    SetState(WriteState, WriteStateText, resolution.Problem == null ? "Ready" : "Setup needed", resolution.Problem == null ? "RfSuccess" : "RfWarning");
  }

  void RefreshNote()
  {
    if (!NoteModule.IsRunning)
    {
      SetState(NoteState, NoteStateText, "Turned off", "RfTextMuted");
      NoteRecent.Text = UiText.T("Turn Note on under Ralrorex → General.");
      NoteOpenButton.IsEnabled = false;
      return;
    }

    NoteOpenButton.IsEnabled = true;
    // The first entry of RecentFiles is shown as the last file, by file name only.
    var recent = NoteModule.Settings.RecentFiles.FirstOrDefault();
    NoteRecent.Text = recent == null ? "No recent files yet." : $"Last file: {Path.GetFileName(recent)}";
    SetState(NoteState, NoteStateText, NoteModule.IsWindowOpen ? "Open" : "Ready", "RfSuccess");
  }

  void RefreshLetters()
  {
    // Unlike the four cards above, which stay visible and say "Turned off", the Letters and Calls
    // cards are hidden entirely when their module is off.
    LettersCard.Visibility = LettersModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
    if (!LettersModule.IsRunning) return;
    var today = DateOnly.FromDateTime(DateTime.Today);
    var open = LettersModule.Store.All().Where(l => l.Status == Ralrorex.Letters.Core.LetterStatus.Open).ToList();
    // Letters with no upcoming deadline are dropped, and the earliest one is kept. If none remain,
    // FirstOrDefault gives the default tuple, so next.Letter is null and the deadline part is left out.
    var next = open.Select(l => (Letter: l, Deadline: l.NextDeadline(today))).Where(x => x.Deadline != null).OrderBy(x => x.Deadline!.Date).FirstOrDefault();
    // For example, one open letter with no upcoming deadline reads "1 letter to do.", and three
    // letters with a deadline read "3 letters to do · next deadline …: title".
    LettersText.Text = open.Count == 0
      ? "Drop a German letter in: it is explained in Arabic and you can answer it in German."
      : $"{open.Count} letter{(open.Count == 1 ? string.Empty : "s")} to do" + (next.Letter != null ? $" · next deadline {next.Deadline!.Date:dd.MM.yyyy}: {next.Letter.Title}" : ".");
  }

  void OnLetters(object sender, RoutedEventArgs e) => Navigation.Go("letters.inbox");

  void RefreshCalls()
  {
    CallsCard.Visibility = CallsModule.IsRunning ? Visibility.Visible : Visibility.Collapsed;
    if (!CallsModule.IsRunning) return;
    var s = CallsModule.Settings;
    CallsButton.Content = UiText.T(CallsModule.InCall ? "Show the interpreter" : "Interpret a call");
    CallsText.Text = CallsModule.InCall
      ? "A call is being translated now."
      : $"Live translation of phone and video calls: {LanguageInfo.EnglishName(s.TheirLanguage)} ⇄ {LanguageInfo.EnglishName(s.MyLanguage)}, with a summary afterwards.";
  }

  /// <summary>
  /// Opens the call window and starts listening immediately.
  /// </summary>
  void OnCallStart(object sender, RoutedEventArgs e) => CallsModule.OpenWindow(startListening: true);
  void OnCalls(object sender, RoutedEventArgs e) => Navigation.Go("calls.home");

  void OnNoteOpen(object sender, RoutedEventArgs e) => NoteModule.Open(null);

  void OnNoteSettings(object sender, RoutedEventArgs e) => Navigation.Go("note.settings");

  /// <summary>
  /// The task is discarded, so the click handler returns at once without waiting for the window to
  /// open.
  /// </summary>
  void OnWriteOpen(object sender, RoutedEventArgs e) => _ = WriteModule.OpenAsync(false);

  void OnWriteActions(object sender, RoutedEventArgs e) => Navigation.Go("write.actions");

  void RefreshMemory()
  {
    var models = ModelRegistry.Snapshot();
    // The speech transcriber is checked through Flow's engines rather than the registry, and only
    // while Flow is running.
    var dictationLoaded = FlowModule.IsRunning && FlowModule.Host.Engines.Transcriber.IsLoaded;
    // Bytes are divided by 1024 three times, so 4,294,967,296 bytes reads "4.0 GB". UsedBy is
    // de-duplicated so each user is named once.
    var lines = models.Select(m => $"{m.Name} — {m.FileBytes / 1024d / 1024d / 1024d:0.0} GB · {(m.OnGpu ? "GPU" : "CPU")} · used by {string.Join(" and ", m.UsedBy.Distinct())}").ToList();
    if (dictationLoaded) lines.Add("Whisper speech model — used by Talk Flow");
    MemoryText.Text = lines.Count == 0 ? "None right now. Models load when you use them and are freed again after a few idle minutes." : string.Join("\n", lines);
  }

  void SetState(Border chip, TextBlock text, string label, string brushKey)
  {
    text.Text = label;
    // FindResource throws if the key is not found in the resource lookup, so every brush key
    // passed here must be defined. The chip background is always RfChip.
    text.Foreground = (System.Windows.Media.Brush)FindResource(brushKey);
    chip.Background = (System.Windows.Media.Brush)FindResource("RfChip");
  }

  void OnHideImport(object sender, RoutedEventArgs e)
  {
    // The static flag is set so that later Refresh calls keep the card collapsed, not just this
    // click.
    _importDismissed = true;
    ImportCard.Visibility = Visibility.Collapsed;
  }

  void OnFlowSetup(object sender, RoutedEventArgs e) => Navigation.Go("flow.home");

  void OnFlowShortcuts(object sender, RoutedEventArgs e) => Navigation.Go("flow.shortcuts");

  void OnSnapModels(object sender, RoutedEventArgs e) => Navigation.Go("snap.models");

  void OnMemory(object sender, RoutedEventArgs e) => Navigation.Go("ralrorex.memory");

  void OnHistory(object sender, RoutedEventArgs e) => Navigation.Go("history");

  void OnSnapNow(object sender, RoutedEventArgs e)
  {
    // Hides the window first, then waits 250 ms on the dispatcher before capturing, giving the
    // hide time to take effect. The window is not shown again here.
    Window.GetWindow(this)?.Hide();
    Dispatcher.BeginInvoke(async () =>
    {
      await Task.Delay(250);
      SnapModule.SnapNow();
    });
  }
}
