/*
 * Shows one letter and builds the reply to it. Render redraws the window from _letter. It runs
 * from the constructor, after a reply is written, and whenever LettersModule.LetterUpdated reports
 * a letter with the same Id. The explanation pane is built in code from the letter's
 * LetterAnalysis, section by section. The reply pane shows either a reply chosen from the
 * earlier-replies list or a new one. The action handlers change the letter through LettersModule;
 * _writing blocks a second reply request, and _shown records which reply the editor holds so a
 * retranslation can update it.
 */
using Ralrorex.Letters.App.Services;
using Ralrorex.Letters.Core;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;
using Ralrorex.Flow.Core.Speech;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Ralrorex.Letters.App.UI;

/// <summary>
/// One letter: the reading and the explanation side by side, and the answer that can be written from it.
/// </summary>
public partial class LetterWindow : Window
{
    /// <summary>
    /// Replaced by OnUpdated with the incoming instance; the action handlers change and save
    /// whichever instance this holds.
    /// </summary>
    private Letter _letter;
    /// <summary>
    /// True while OnWriteReply awaits the assistant; it stops a second request from starting and
    /// keeps WriteButton disabled when Render runs.
    /// </summary>
    private bool _writing;
    /// <summary>
    /// The reply last loaded by ShowReply, or null if none has been shown; OnRetranslate uses its
    /// Created value to find the stored copy.
    /// </summary>
    private LetterReply? _shown;

    internal LetterWindow(Letter letter)
    {
        InitializeComponent();
        _letter = letter;

        // Selecting the first intent means IntentBox holds a ReplyIntent from the start, so
        // OnWriteReply's type check can pass.
        IntentBox.ItemsSource = LetterPrompts.Intents;
        IntentBox.SelectedIndex = 0;

        // The event is static, so the handler is removed on Closed; otherwise the module would
        // keep the closed window alive and keep redrawing it.
        LettersModule.LetterUpdated += OnUpdated;
        Closed += (_, _) => LettersModule.LetterUpdated -= OnUpdated;

        // Runs last, after _letter and the intent list are set, because Render reads both.
        Render();
    }

    /// <summary>
    /// Used as the Progress&lt;string&gt; callback while a reply is written, and called directly by
    /// OnRetranslate. It only shows the card; Render or the callers' finally blocks hide it again.
    /// </summary>
    internal void ShowProgress(string message)
    {
        WorkingCard.Visibility = Visibility.Visible;
        WorkingText.Text = message;
    }

    private void OnUpdated(Letter letter)
    {
        // Matching by Id accepts a new instance of the same letter and ignores every other letter.
        if (letter.Id != _letter.Id)
        {
            return;
        }

        _letter = letter;
        Render();
    }

    // ==================================================================
    // Rendering
    // ==================================================================

    private void Render()
    {
        // May be null before the letter has been explained, so every later use goes through ?. or
        // a null check.
        var analysis = _letter.Analysis;

        Title = _letter.Title + " — Ralrorex Letters";
        SenderText.Text = _letter.Title;
        // Blank parts are dropped before joining, so a subject with no date shows just the subject
        // with no dangling separator, and two blanks give an empty line.
        SubjectText.Text = string.Join(" · ", new[] { analysis?.Subject, analysis?.LetterDate }.Where(s => !string.IsNullOrWhiteSpace(s)));

        // The reading. Its direction follows the language so a transcribed German letter reads left to
        // right even on an Arabic screen, and an Arabic one right to left.
        LetterText.Text = _letter.Text.Length > 0 ? _letter.Text : "…";
        LetterText.FlowDirection = LanguageInfo.IsMostlyArabic(_letter.Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        // With no TextSource the label stays plain. The model part is added only when Model is
        // non-empty, so source "X" and an empty model give "The letter · read with X".
        SourceText.Text = _letter.TextSource.Length == 0 ? "The letter"
            : "The letter · read with " + _letter.TextSource
              + (_letter.Model.Length > 0 ? " · explained by " + _letter.Model : string.Empty);

        OriginalButton.Visibility = _letter.OriginalFile is null ? Visibility.Collapsed : Visibility.Visible;
        // Done and Reopen toggle through OnDone. The button only appears once the letter is
        // Explained or Done, and Retry is disabled while it is Working.
        DoneButton.Content = _letter.Status == LetterStatus.Done ? "Reopen" : "Mark as done";
        DoneButton.Visibility = _letter.Status is LetterStatus.Explained or LetterStatus.Done ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.IsEnabled = _letter.Status != LetterStatus.Working;

        // Arms are tried in order, so Working, Failed and Done win over urgency. Urgency only
        // applies to other statuses, and only the exact strings "high" and "low" count. Anything
        // else, including a null analysis, gives "To do". The second value is a resource key
        // resolved just below.
        var (state, brush) = _letter.Status switch
        {
            LetterStatus.Working => ("Working…", "RfAccent"),
            LetterStatus.Failed => ("Problem", "RfDanger"),
            LetterStatus.Done => ("Done", "RfTextMuted"),
            _ when analysis?.Urgency == "high" => ("Urgent", "RfDanger"),
            _ when analysis?.Urgency == "low" => ("For information", "RfSuccess"),
            _ => ("To do", "RfWarning"),
        };

        StateText.Text = state;
        StateText.Foreground = (System.Windows.Media.Brush)FindResource(brush);

        WorkingCard.Visibility = _letter.Status == LetterStatus.Working ? Visibility.Visible : Visibility.Collapsed;
        // Any message set by ShowProgress is kept. The generic text fills in only when the card is
        // empty, for example right after OnRetry clears it.
        if (_letter.Status == LetterStatus.Working && WorkingText.Text.Length == 0)
        {
            WorkingText.Text = "Working…";
        }

        ErrorCard.Visibility = _letter.Status == LetterStatus.Failed ? Visibility.Visible : Visibility.Collapsed;
        // A null Error becomes empty so the text block never keeps an earlier message.
        ErrorText.Text = _letter.Error ?? string.Empty;

        ProfileHint.Visibility = LettersModule.Settings.Profile.IsComplete ? Visibility.Collapsed : Visibility.Visible;
        // Writing needs three things: no request in flight, letter text to answer, and no
        // processing under way.
        WriteButton.IsEnabled = !_writing && _letter.Text.Length > 0 && _letter.Status != LetterStatus.Working;

        // Both panes are cleared and rebuilt from scratch, so calling Render again never
        // duplicates entries.
        RenderExplanation(analysis);
        RenderPreviousReplies();
    }

    /// <summary>
    /// Each section is added only when its data is present, in a fixed order: raw explanation,
    /// summary, actions, deadlines, amounts, documents, consequences, references, then the closing
    /// hint.
    /// </summary>
    private void RenderExplanation(LetterAnalysis? analysis)
    {
        Explanation.Children.Clear();

        if (analysis is null)
        {
            // While the letter is Working with no analysis, the pane stays empty; the working card
            // already shows the state.
            if (_letter.Status != LetterStatus.Working)
            {
                Explanation.Children.Add(Paragraph("لم يتم شرح الرسالة بعد."));
            }

            return;
        }

        // The explanation as the model wrote it, followed by the structured fields extracted alongside it.
        if (analysis.RawText is not null)
        {
            // Only a null RawText skips this section, while the other text sections test Length.
            Explanation.Children.Add(Heading("الشرح"));
            Explanation.Children.Add(Paragraph(analysis.RawText, size: 14));
        }

        if (analysis.Summary.Length > 0)
        {
            Explanation.Children.Add(Heading("ما هذه الرسالة؟"));
            Explanation.Children.Add(Paragraph(analysis.Summary, size: 15));
        }

        if (analysis.Actions.Count > 0)
        {
            Explanation.Children.Add(Heading("ماذا عليك أن تفعل"));
            foreach (var action in analysis.Actions)
            {
                Explanation.Children.Add(Bullet(action, "\uE73E"));
            }
        }

        if (analysis.Deadlines.Count > 0)
        {
            Explanation.Children.Add(Heading("المواعيد"));
            // Read once, so every deadline row counts its distance from the same day.
            var today = DateOnly.FromDateTime(DateTime.Today);
            foreach (var deadline in analysis.Deadlines)
            {
                Explanation.Children.Add(DeadlineRow(deadline, today));
            }
        }

        if (analysis.Amounts.Count > 0)
        {
            Explanation.Children.Add(Heading("المبالغ"));
            foreach (var amount in analysis.Amounts)
            {
                Explanation.Children.Add(Bullet(amount.Amount + " — " + amount.Purpose, "\uE8C7"));
            }
        }

        if (analysis.Documents.Count > 0)
        {
            Explanation.Children.Add(Heading("المستندات المطلوبة"));
            foreach (var document in analysis.Documents)
            {
                Explanation.Children.Add(Bullet(document, "\uE8A5"));
            }
        }

        if (analysis.Consequences.Length > 0)
        {
            Explanation.Children.Add(Heading("ماذا يحدث إذا لم تفعل شيئاً"));
            Explanation.Children.Add(Paragraph(analysis.Consequences, foreground: "RfWarning"));
        }

        if (analysis.References.Count > 0)
        {
            Explanation.Children.Add(Heading("أرقام المرجع (اذكرها في ردّك)"));

            // Left-to-right flow keeps "Label: Value" in Latin order. Right alignment keeps the
            // chips in line with the Arabic layout around them.
            var row = new WrapPanel { FlowDirection = System.Windows.FlowDirection.LeftToRight, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            foreach (var reference in analysis.References)
            {
                // Click to copy — a BIC or an opposition number is something the tenant will paste
                // somewhere, and retyping it by hand is where mistakes come from.
                var chip = new Button
                {
                    Style = (Style)FindResource("PlainButton"),
                    Content = reference.Label + ": " + reference.Value,
                    Margin = new System.Windows.Thickness(0, 0, 6, 6),
                    ToolTip = UiText.T("Copy"),
                };

                // Only the value is copied, without its label; each chip's handler captures its
                // own loop variable.
                chip.Click += (_, _) => Snap.App.Services.ClipboardHelper.TrySetText(reference.Value);
                row.Children.Add(chip);
            }

            Explanation.Children.Add(row);
        }

        // Appended whenever an analysis exists, even if every section above was empty.
        Explanation.Children.Add(new TextBlock
        {
            Text = "هذا الشرح من نموذج ذكاء اصطناعي محلي وقد يخطئ. تحقّق من التواريخ والمبالغ في نص الرسالة.",
            Style = (Style)FindResource("Hint"),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("RfBrandFont"),
            Margin = new System.Windows.Thickness(0, 18, 0, 0),
        });
    }

    /// <summary>
    /// Supplies the Arabic day and month names for the "dddd d MMMM yyyy" format in DeadlineRow; it
    /// is looked up once and shared.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Arabic = System.Globalization.CultureInfo.GetCultureInfo("ar-SY");

    /// <summary>
    /// Builds a coloured chip with the date and its distance from today, with the deadline's
    /// description under it when there is one.
    /// </summary>
    private System.Windows.UIElement DeadlineRow(LetterDeadline deadline, DateOnly today)
    {
        var panel = new DockPanel { Margin = new System.Windows.Thickness(0, 3, 0, 3) };

        // When it falls, in words and in days — a tenant misreads a bare date far more often than the
        // distance to it.
        string distance;
        string brush = "RfText";

        if (deadline.Date is { } date)
        {
            // A whole-day difference: today 10 and deadline 12 gives 2, which takes the generic
            // counted phrase. Negative numbers, 0 and 1 each have their own word.
            var days = date.DayNumber - today.DayNumber;
            distance = days switch
            {
                < 0 => "انتهى",
                0 => "اليوم",
                1 => "غداً",
                _ => $"بعد {days} يوم",
            };

            // Bands: past dates are muted, 0 to 3 days danger, 4 to 10 warning, and over 10
            // success. So 3 is danger, 4 is warning and 11 is success.
            brush = days < 0 ? "RfTextMuted"
                : days <= 3 ? "RfDanger"
                : days <= 10 ? "RfWarning"
                : "RfSuccess";

            // The date in Arabic words, then in digits, then the distance to it.
            distance = $"{date.ToString("dddd d MMMM yyyy", Arabic)} · {date:dd.MM.yyyy} · {distance}";
        }
        else
        {
            // An undated deadline keeps the default RfText brush.
            distance = "التاريخ غير واضح";
        }

        var chip = new Border
        {
            Style = (Style)FindResource("Chip"),
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = distance,
                Foreground = (System.Windows.Media.Brush)FindResource(brush),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("RfBrandFont"),
                FontWeight = FontWeights.SemiBold,
            },
        };

        // Stacks the chip above the description inside the dock panel.
        var text = new StackPanel();
        text.Children.Add(chip);

        // A deadline with no description shows just the chip.
        if (deadline.What.Length > 0)
        {
            text.Children.Add(Paragraph(deadline.What));
        }

        panel.Children.Add(text);
        return panel;
    }

    /// <summary>
    /// FindResource throws if a style or brush key is missing, so these helpers depend on those
    /// resources being defined.
    /// </summary>
    private TextBlock Heading(string text)
        => new() { Text = text, Style = (Style)FindResource("ArabicHeading") };

    private TextBlock Paragraph(string text, double size = 14, string foreground = "RfText")
        => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("RfBrandFont"),
            FontSize = size,
            Foreground = (System.Windows.Media.Brush)FindResource(foreground),
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
        };

    private System.Windows.UIElement Bullet(string text, string icon)
    {
        var panel = new DockPanel { Margin = new System.Windows.Thickness(0, 2, 0, 2) };

        var bullet = new TextBlock
        {
            Text = icon,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("RfIconFont"),
            Foreground = (System.Windows.Media.Brush)FindResource("RfAccent"),
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            Width = 24,
        };

        // The icon is docked left with a fixed width, and the paragraph added last fills the rest,
        // because a DockPanel's last child takes the remaining space by default.
        DockPanel.SetDock(bullet, System.Windows.Controls.Dock.Left);
        panel.Children.Add(bullet);
        panel.Children.Add(Paragraph(text));
        return panel;
    }

    private void RenderPreviousReplies()
    {
        PreviousReplies.Children.Clear();

        if (_letter.Replies.Count == 0)
        {
            return;
        }

        // The heading appears only when at least one reply exists, because of the early return
        // above.
        PreviousReplies.Children.Add(new TextBlock { Text = "Earlier replies", Style = (Style)FindResource("SectionTitle") });

        // Newest first; each button shows the creation time to the minute and the intent's name.
        foreach (var reply in _letter.Replies.OrderByDescending(r => r.Created))
        {
            var button = new Button
            {
                Style = (Style)FindResource("PlainButton"),
                Content = $"{reply.Created:dd.MM.yyyy HH:mm} · {LetterPrompts.Intent(reply.Intent).Name}",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin = new System.Windows.Thickness(0, 0, 0, 6),
                FontFamily = (System.Windows.Media.FontFamily)FindResource("RfBrandFont"),
            };

            // The lambda captures this iteration's reply, so each button opens its own reply.
            button.Click += (_, _) => ShowReply(reply);
            PreviousReplies.Children.Add(button);
        }
    }

    /// <summary>
    /// Overwrites the German, Arabic and notes boxes and the intent selection with the stored
    /// reply's values, so unsaved edits in them are lost.
    /// </summary>
    private void ShowReply(LetterReply reply)
    {
        _shown = reply;
        ReplyResult.Visibility = Visibility.Visible;
        GermanBox.Text = reply.German;
        ArabicText.Text = reply.Arabic;
        NotesBox.Text = reply.Notes;
        IntentBox.SelectedItem = LetterPrompts.Intent(reply.Intent);
    }

    // ==================================================================
    // Actions
    // ==================================================================

    private void OnPane(object sender, System.Windows.RoutedEventArgs e)
    {
        // Returns while ExplainPane is still unassigned, which happens when a tab's checked event
        // fires during InitializeComponent.
        if (ExplainPane is null)
        {
            return;
        }

        ExplainPane.Visibility = ExplainTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ReplyPane.Visibility = ReplyTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnRetry(object sender, System.Windows.RoutedEventArgs e)
    {
        // Cleared so that Render falls back to the generic working text until real progress
        // arrives.
        WorkingText.Text = string.Empty;

        // Passes null when the letter already has text, and the stored original's path when it has
        // none.
        await LettersModule.ProcessAsync(_letter, _letter.Text.Length > 0 ? null : LettersModule.Store.OriginalPath(_letter));
    }

    private void OnDone(object sender, System.Windows.RoutedEventArgs e)
    {
        // Toggles between Done and Explained, so reopening a finished letter always leaves it
        // Explained.
        _letter.Status = _letter.Status == LetterStatus.Done ? LetterStatus.Explained : LetterStatus.Done;
        LettersModule.Save(_letter);
    }

    private void OnDelete(object sender, System.Windows.RoutedEventArgs e)
    {
        // Deletes only on an explicit Yes; closing the dialog any other way keeps the letter.
        if (RalrorexDialog.Show(this, "Delete this letter, its explanation and replies from the archive?", "Ralrorex Letters",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes)
        {
            LettersModule.Delete(_letter);
        }
    }

    private void OnOpenOriginal(object sender, System.Windows.RoutedEventArgs e)
    {
        var path = LettersModule.Store.OriginalPath(_letter);

        // The stored path may be null or point to a file that has been removed; in either case
        // nothing happens.
        if (path is not null && System.IO.File.Exists(path))
        {
            // UseShellExecute hands the file to the program registered for its type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    private void OnProfile(object sender, System.Windows.RoutedEventArgs e)
        => Navigation.Open("letters.profile");

    private async void OnWriteReply(object sender, System.Windows.RoutedEventArgs e)
    {
        // Returns silently if no intent is selected or a reply is already being written.
        if (IntentBox.SelectedItem is not ReplyIntent intent || _writing)
        {
            return;
        }

        // The button is disabled at once, without waiting for Render; the finally block's Render
        // works out its state again.
        _writing = true;
        WriteButton.IsEnabled = false;

        try
        {
            // A Progress<string> created on the UI thread sends its reports back to that thread,
            // so ShowProgress can touch the controls.
            var progress = new Progress<string>(ShowProgress);
            var reply = await LetterAssistant.ReplyAsync(_letter, intent, NotesBox.Text, progress, CancellationToken.None);

            // The new reply is stored and saved before it is shown, so it appears in the
            // earlier-replies list on the next Render.
            _letter.Replies.Add(reply);
            LettersModule.Save(_letter);
            ShowReply(reply);
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown; the letter is not changed, because Add and Save
            // come after the await.
            Shared.Log.Error("Writing a reply failed", ex);
            RalrorexDialog.Show(this, "Writing the reply failed: " + ex.Message, "Ralrorex Letters",
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
        finally
        {
            // Runs on success and on failure alike, hiding the card and restoring the buttons
            // through Render.
            _writing = false;
            WorkingCard.Visibility = Visibility.Collapsed;
            Render();
        }
    }

    private async void OnRetranslate(object sender, System.Windows.RoutedEventArgs e)
    {
        var model = LetterAssistant.Model();

        // Does nothing without a model processor or with blank German text.
        if (model.Processor is null || GermanBox.Text.Trim().Length == 0)
        {
            return;
        }

        ShowProgress("Translating your edited letter into Arabic…");

        try
        {
            // The raw completion goes through LetterPrompts.Clean before it is shown.
            ArabicText.Text = LetterPrompts.Clean(await model.Processor.CompleteAsync(LetterPrompts.BuildReplyTranslation(GermanBox.Text), CancellationToken.None));

            // The stored reply on screen is replaced too — otherwise reopening it brings the old
            // translation back, and the edited German carries an Arabic that was never read by anyone.
            var stored = _letter.Replies.FirstOrDefault(r => r.Created == _shown?.Created);

            // When no stored reply matches _shown's Created value, only the screen is updated and
            // nothing is saved.
            if (stored is not null)
            {
                stored.German = GermanBox.Text;
                stored.Arabic = ArabicText.Text;
                LettersModule.Save(_letter);
            }
        }
        catch (Exception ex)
        {
            RalrorexDialog.Show(this, ex.Message, "Ralrorex Letters",
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
        }
        finally
        {
            // On success or failure the card is hidden. No Render runs here, so other controls
            // stay as they were.
            WorkingCard.Visibility = Visibility.Collapsed;
        }
    }

    private void OnCopyReply(object sender, System.Windows.RoutedEventArgs e)
    {
        // Copies the German text as it stands in the box, including unsaved edits.
        Snap.App.Services.ClipboardHelper.TrySetText(GermanBox.Text);
    }

    private void OnSavePdf(object sender, System.Windows.RoutedEventArgs e)
    {
        // Forward and back slashes in the title become hyphens so they cannot act as folder
        // separators; the name ends with today's date as yyyy-MM-dd.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = UiText.T("Save the reply as PDF"),
            FileName = $"Antwort {_letter.Title} {DateTime.Today:yyyy-MM-dd}.pdf".Replace("/", "-").Replace("\\", "-"),
            Filter = "PDF (*.pdf)|*.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        // A cancelled dialog returns before any file work is done.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // The Editor's Cairo font.
            var fontBytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Note", "Editor", "Cairo.ttf"));

            // Failures while reading the font, writing the PDF or opening it all go to the single
            // warning dialog below.
            File.WriteAllBytes(dialog.FileName, LetterPdf.WriteLetter(GermanBox.Text, fontBytes));
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            RalrorexDialog.Show(this, "Could not create the PDF: " + ex.Message, "Ralrorex Letters",
                MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        }
    }

    private void OnOpenInNote(object sender, System.Windows.RoutedEventArgs e)
    {
        // A tenant edits it before signing, and the Editor is where that is done — it is parked next to
        // the letter in the archive rather than asked for again.
        if (!Note.App.NoteModule.IsRunning)
        {
            // With Note not running, the text goes to the clipboard instead, and the user is told.
            Snap.App.Services.ClipboardHelper.TrySetText(GermanBox.Text);

            RalrorexDialog.Show(this, "Ralrorex Note is turned off, so the letter was copied instead.", "Ralrorex Letters",
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            return;
        }

        // Named by the local time to the second inside the letter's folder, so two openings within
        // the same second write to the same file.
        var path = Path.Combine(LettersModule.Store.FolderOf(_letter), $"reply-{DateTime.Now:yyyyMMdd-HHmmss}.txt");

        File.WriteAllText(path, GermanBox.Text);
        // Note receives the path of the file just written, not the text itself.
        Note.App.NoteModule.Open(new Snap.App.Models.DeferredValue<string>(path));
    }
}
