/*
 * Hosts a WebView2 page and trades JSON messages with it. StartAsync sets up the browser and its
 * two virtual hosts, and Post sends nothing until the page reports "ready", at which point the
 * whole state is resent. OnMessage routes each page request by its type: opening, deleting or
 * starting conversations, attaching files, or sending a question. SendAsync builds the question
 * from the typed text and the pending attachments, saves it, picks an online, vision or local text
 * model, and streams the answer back in batched token messages. The handlers share the pending
 * list with its image bytes, the current conversation and the cancellation source.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Ralrorex.Flow.Core.Ai;
using Ralrorex.Snap.Core.Prompts;
using Ralrorex.Snap.Engines;
using Ralrorex.Chat.Core;
using Ralrorex.Shared;
using Ralrorex.Shared.Localization;
using Ralrorex.Shell;

namespace Ralrorex.Chat.App.UI;

/// <summary>
/// The chat window: a WebView2 frame that loads the packaged web interface over
/// the virtual host <c>chat.ralrorex</c>, and this class, which talks to it.
/// </summary>
public partial class ChatWindow : Window
{
    /// <summary>
    /// The page loads only from this host; NavigationStarting cancels any navigation that leaves
    /// it.
    /// </summary>
    private const string Host = "chat.ralrorex";
    /// <summary>
    /// Maps the conversation store folder, so saved images can be shown in the page by URL.
    /// </summary>
    private const string DataHost = "chatdata.ralrorex";

    /// <summary>
    /// Attachments waiting for the next question, in the order the page lists them; the index in
    /// "removePending" counts into this list.
    /// </summary>
    private readonly List<ChatAttachment> _pending = [];
    /// <summary>
    /// PNG bytes for image attachments only, keyed by the attachment object itself; document
    /// attachments have no entry here.
    /// </summary>
    private readonly Dictionary<ChatAttachment, byte[]> _pendingImages = [];
    private Conversation _conversation = new();
    /// <summary>
    /// Non-null only while an answer is being produced. SendAsync refuses to start while it is set,
    /// and "stop" and closing the window cancel it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set when the page says "ready". Until then Post drops every message, so the ready handler
    /// resends everything the page needs.
    /// </summary>
    private bool _ready;

    /// <summary>A picture attached from the screenshot capture.</summary>
    internal void AddImage(byte[] png, string name)
    {
        var attachment = new ChatAttachment { Kind = AttachmentKind.Image, Name = name };
        _pending.Add(attachment);
        // Keeps a copy capped at 1600 pixels on the long side; a 3200×1800 capture is stored as
        // 1600×900.
        _pendingImages[attachment] = Shrink(png, 1600);
        SendPending();
        Post(new { type = "focus" });
    }

    /// <summary>Loads the layout and starts WebView2 once the window is shown.</summary>
    public ChatWindow()
    {
        InitializeComponent();
        // The browser is started only once the window has loaded.
        Loaded += async (_, _) => await StartAsync();
        // Closing the window cancels an answer that is still streaming.
        Closing += (_, _) => _cts?.Cancel();
    }

    /// <summary>Starts WebView2 with its data folder in the chat folder.</summary>
    private async Task StartAsync()
    {
        try
        {
            // WebView2 keeps its profile data in the chat folder.
            var data = Path.Combine(ChatModule.Folder, "webview");
            Directory.CreateDirectory(data);
            // Fails when the WebView2 runtime is missing. The catch then shows the MissingRuntime
            // notice and leaves the window without a page.
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            await View.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex)
        {
            Log.Warn("Ralrorex Chat could not start WebView2", ex);
            MissingRuntime.Visibility = Visibility.Visible;
            return;
        }

        var core = View.CoreWebView2;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsPasswordAutosaveEnabled = false;

        try
        {
            // The store folder is created first, so the mapping below points at a folder that
            // exists.
            Directory.CreateDirectory(ChatModule.Store.Folder);
            // Deny blocks cross-origin requests to the app folder. Allow on the data host lets the
            // page, which comes from another origin, load saved images from it.
            core.SetVirtualHostNameToFolderMapping(Host, AppContext.BaseDirectory,
                CoreWebView2HostResourceAccessKind.Deny);
            core.SetVirtualHostNameToFolderMapping(DataHost, ChatModule.Store.Folder,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch (Exception ex)
        {
            Log.Error("Ralrorex Chat could not open its page", ex);
            MissingRuntime.Text = "Ralrorex Chat could not open its page: " + ex.Message;
            MissingRuntime.Visibility = Visibility.Visible;
            return;
        }

        core.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith($"https://{Host}/", StringComparison.OrdinalIgnoreCase))
                e.Cancel = true;
        };

        // Marking the request handled without giving a window suppresses pop-ups.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += OnMessage;

        core.Navigate($"https://{Host}/Chat/Web/chat.html");
    }

    /// <summary>Sends a message to the page.</summary>
    private void Post(object message)
    {
        // Messages posted before the page is ready are dropped, not queued.
        if (!_ready) return;
        View.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    /// <summary>Reads a message from the page.</summary>
    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject message;
        // A message that is not valid JSON, or is not an object, is ignored.
        try { message = JsonNode.Parse(e.WebMessageAsJson)!.AsObject(); }
        catch { return; }

        switch ((string)message["type"]!)
        {
            case "ready":
                // The page has just loaded, so it gets the theme, the sidebar list, the model
                // line, the open conversation and the pending attachments in one go.
                _ready = true;
                Post(new { type = "theme", dark = ThemeManager.IsDark });
                SendList();
                SendModel();
                ShowConversation(_conversation);
                SendPending();
                break;

            case "new":
                // Pending attachments are thrown away with the old conversation.
                _pending.Clear();
                _pendingImages.Clear();
                _conversation = new Conversation();
                ShowConversation(_conversation);
                SendPending();
                break;

            case "open":
                var id = (string)message["id"]!;
                // Looks the id up among the stored conversations; an unknown id leaves the current
                // conversation open.
                var opened = ChatModule.Store.All().FirstOrDefault(c => c.Id == id);
                if (opened != null)
                {
                    _conversation = opened;
                    ShowConversation(opened);
                }
                break;

            case "delete":
                // Only a conversation that has messages can be deleted, and only after the user
                // confirms.
                if (_conversation.Messages.Count > 0 &&
                    RalrorexDialog.Show(this, $"Delete \"{_conversation.Title}\"?", "Ralrorex Chat",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    ChatModule.Store.Delete(_conversation);
                    _conversation = new Conversation();
                    ShowConversation(_conversation);
                    SendList();
                }
                break;

            case "send":
                await SendAsync((string)message["text"]! ?? "");
                break;

            case "stop":
                _cts?.Cancel();
                break;

            case "attachFile":
                AttachFromDialog();
                break;

            case "file":
                AttachFromPage((string)message["name"]! ?? "file", (string?)message["data"]);
                break;

            case "removePending":
                // A missing or out-of-range index is ignored. The image entry is removed first,
                // while the index still points at the right attachment.
                var index = (int?)message["index"] ?? -1;
                if (index >= 0 && index < _pending.Count)
                {
                    _pendingImages.Remove(_pending[index]);
                    _pending.RemoveAt(index);
                    SendPending();
                }
                break;

            case "screenshot":
                if (Snap.App.SnapModule.IsRunning)
                {
                    // The window is minimized and given 300 ms to get out of the way before Snap
                    // captures the screen.
                    WindowState = WindowState.Minimized;
                    await Task.Delay(300);
                    Snap.App.SnapModule.SnapNow();
                }
                else
                    RalrorexDialog.Show(this, "Screenshots need Snap. Turn it on under Ralrorex → General.",
                        "Ralrorex Chat");
                break;

            case "copy":
                // Clipboard failures are logged and otherwise ignored.
                try { Clipboard.SetText((string)message["text"]! ?? ""); }
                catch (Exception ex) { Log.Warn("Chat: copying failed", ex); }
                break;
        }
    }

    /// <summary>Asks the right model and streams the answer into the page.</summary>
    private async Task SendAsync(string text)
    {
        // Returns while another answer is running, or when there is neither text nor an attachment
        // to send.
        if (_cts != null || (text.Length == 0 && _pending.Count == 0)) return;

        // The question takes a copy of the pending list, so clearing _pending below does not empty
        // it.
        var question = new ChatMessage
        {
            Role = "user",
            Text = text,
            Attachments = [.. _pending],
        };

        // Image bytes are gathered in attachment order before the dictionary is cleared.
        var images = _pending
            .Where(a => a.Kind == AttachmentKind.Image)
            .Select(a => _pendingImages[a])
            .ToList();

        // The images stay with the conversation as files; the model gets the bytes.
        foreach (var (attachment, bytes) in _pendingImages)
            attachment.ImageFile = ChatModule.Store.SaveImage(_conversation, bytes);

        // The attachments now belong to the question, and the page's pending strip is emptied.
        _pending.Clear();
        _pendingImages.Clear();
        SendPending();

        _conversation.Messages.Add(question);
        _conversation.NameFromFirstQuestion();
        // The question is saved before the model is asked. The existence check after the answer
        // depends on this.
        ChatModule.Store.Save(_conversation);
        Post(new { type = "user", message = ToPage(question) });

        // From here on, _cts being set blocks any further sends until the finally block clears it.
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var answer = new ChatMessage { Role = "assistant" };
        string? error = null;

        // Streamed text arrives a token at a time; the page wants whole runs not
        // thousands of single-token messages.
        var pieces = new System.Text.StringBuilder();
        var streamed = new System.Text.StringBuilder();
        // The user may open or start another conversation while this answer streams, so the answer
        // is stored on the conversation it was asked in.
        var asking = _conversation;
        var lastFlush = DateTime.UtcNow;

        // Called by the model on a worker thread, so the appends are locked and Post is sent to
        // the UI thread through the Dispatcher. Flushes at most once every 60 ms: pieces arriving
        // at 20 ms and at 70 ms go to the page together at 70 ms. Text that arrives after the last
        // flush is never sent as a token; the "done" message carries the whole answer.
        void Buffer(string piece)
        {
            lock (pieces)
            {
                pieces.Append(piece);
                // streamed keeps everything received, for when the answer is stopped.
                streamed.Append(piece);
                if (DateTime.UtcNow - lastFlush < TimeSpan.FromMilliseconds(60)) return;
                lastFlush = DateTime.UtcNow;
                var chunk = pieces.ToString();
                pieces.Clear();
                Dispatcher.BeginInvoke(new Action(() => Post(new { type = "token", text = chunk })));
            }
        }

        try
        {
            // A picture question goes to a vision model, and a word question to
            // whichever text model is on — online or local.
            var online = ChatModule.Online();

            // An online model is used when one is set, but for pictures only if it can see them.
            // Otherwise pictures go to the local vision model.
            if (online != null && (images.Count == 0 || ChatModule.OnlineSeesPictures))
            {
                answer.Model = "☁ " + online.Name;
                Post(new { type = "start", model = answer.Model });

                var prompt = ChatPrompts.Build(_conversation, DateOnly.FromDateTime(DateTime.Today),
                    budgetChars: 200_000, maxTokens: 4000);

                var reply = await Task.Run(() => online.CompleteAsync(
                    prompt, images.Count > 0 ? images : null, Buffer, ct), ct);
                answer.Text = LlmOutputSanitizer.Sanitize(reply).Trim();
            }
            else if (images.Count > 0)
            {
                var (vision, visionName, visionProblem) = ChatModule.VisionModel();
                if (vision == null)
                    throw new InvalidOperationException(visionProblem!);

                answer.Model = visionName;
                Post(new { type = "start", model = visionName });

                // Only the first image reaches the vision model.
                var request = new VisionRequest(ChatPrompts.ForImage(_conversation, 6000), 1200, 0.3);
                answer.Text = await Task.Run(() =>
                    vision.DescribeAsync(images[0], request, Buffer, ct), ct);
            }
            else
            {
                var (processor, modelName, noModel) = ChatModule.TextModel();
                if (processor == null)
                    throw new InvalidOperationException(noModel ??
                        "No AI model is available. Choose one under Chat or Talk Flow → AI model.");

                answer.Model = modelName;
                Post(new { type = "start", model = modelName });

                // The answer shares the context window with the prompt, so the
                // prompt must leave room for it.
                var prompt = ChatPrompts.Build(_conversation, DateOnly.FromDateTime(DateTime.Today),
                    ChatModule.Settings.ContextSize * 2, maxTokens: 1500);

                // Streams when the processor supports it. Otherwise the reply arrives whole and
                // the page gets no tokens until "done".
                var reply = processor is Ralrorex.Flow.Core.Ai.IStreamingTextProcessor streaming
                    ? await Task.Run(() => streaming.CompleteAsync(prompt, Buffer, ct), ct)
                    : await Task.Run(() => processor.CompleteAsync(prompt, ct), ct);
                answer.Text = LlmOutputSanitizer.Sanitize(reply).Trim();
            }
        }
        catch (OperationCanceledException)
        {
            // On stop, keeps what has streamed so far, read under the same lock that Buffer uses.
            lock (pieces) answer.Text = streamed.ToString();
            // If nothing had streamed, Trim leaves just "*(stopped)*".
            answer.Text = (answer.Text + "\n\n*(stopped)*").Trim();
        }
        catch (Exception ex)
        {
            Log.Error("Chat answer failed", ex);
            // A failed answer is not saved; its message goes to the page in "done".
            error = ex.Message;
        }
        finally
        {
            // Clearing _cts lets the next question through.
            _cts.Dispose();
            _cts = null;
        }

        // The question was saved above, so a missing file means the conversation was deleted
        // while its answer streamed, and it stays deleted.
        if (error == null && File.Exists(Path.Combine(ChatModule.Store.Folder, asking.Id + ".json")))
        {
            asking.Messages.Add(answer);
            ChatModule.Store.Save(asking);
        }

        // The title and id are those of the conversation shown now, which may not be the one that
        // was asked.
        Post(new { type = "done", text = answer.Text, error, title = _conversation.Title,
                   id = _conversation.Id });
        // The sidebar is refreshed, because saving changed the title or update time.
        SendList();
    }

    /// <summary>Opens a conversation in the page.</summary>
    private void ShowConversation(Conversation c)
    {
        // The page replaces its view with this conversation, including the image URLs on the data
        // host.
        Post(new
        {
            type = "conversation",
            conversation = new
            {
                c.Id,
                c.Title,
                messages = c.Messages.Select(ToPage),
            },
        });
    }

    /// <summary>One message as the page takes it.</summary>
    private object ToPage(ChatMessage m) => new
    {
        m.Role,
        m.Text,
        m.Model,
        attachments = m.Attachments.Select(a => new
        {
            a.Name,
            image = a.ImageFile == null ? null : $"https://{DataHost}/{_conversation.Id}/{a.ImageFile}",
        }),
    };

    /// <summary>The conversation list for the sidebar.</summary>
    private void SendList()
    {
        // The update time is sent as fixed day.month.year hours:minutes text, not in the user's
        // culture format.
        Post(new
        {
            type = "conversations",
            list = ChatModule.Store.All().Select(c => new
            {
                c.Id,
                c.Title,
                updated = c.Updated.ToString("dd.MM.yyyy HH:mm"),
            }),
        });
    }

    /// <summary>Which model is in use, shown in the top bar.</summary>
    private void SendModel()
    {
        // The top bar shows the text model; if there is a problem, its message takes the place of
        // the name.
        var (_, name, error) = ChatModule.TextModel();
        Post(new { type = "model", text = error ?? "Model: " + name });
    }

    /// <summary>What is attached and waiting for the next question.</summary>
    private void SendPending() => Post(new
    {
        type = "pending",
        list = _pending.Select(a => new { name = a.Name, image = a.Kind == AttachmentKind.Image }),
    });

    /// <summary>Browses for files and images to attach.</summary>
    private void AttachFromDialog()
    {
        // Several files can be picked at once, and "All files" lets anything through to the
        // reader.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = UiText.T("Attach files"),
            Multiselect = true,
            Filter = "Files Ralrorex can read|*.pdf;*.docx;*.txt;*.md;*.csv;*.json;*.xml;*.html;" +
                     "*.cs;*.py;*.js;*.ts;*.sql;*.log;*.srt;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|" +
                     "All files|*.*",
        };

        // Returns without attaching anything if the dialog is cancelled.
        if (dialog.ShowDialog(this) != true) return;

        foreach (var path in dialog.FileNames)
        {
            byte[] bytes;
            // A file that cannot be read is reported and skipped; the other picked files are still
            // attached.
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex)
            {
                RalrorexDialog.Show(this, $"{Path.GetFileName(path)}: {ex.Message}", "Ralrorex Chat",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                continue;
            }
            Attach(path, bytes);
        }
    }

    /// <summary>A file dropped on the page, sent across as base64.</summary>
    private void AttachFromPage(string name, string? base64)
    {
        // A file message without data is ignored.
        if (base64 == null) return;
        Attach(name, Convert.FromBase64String(base64));
    }

    /// <summary>One attachment: an image goes to the model whole, everything else as text.</summary>
    private void Attach(string path, byte[] bytes)
    {
        // Only the file name is kept; a name sent by the page stays as it is.
        var name = Path.GetFileName(path);

        try
        {
            // Images of any format are converted to PNG and then pass through AddImage, which
            // shrinks them.
            if (AttachmentReader.IsImage(name))
            {
                AddImage(ToPng(bytes), name);
                return;
            }

            // Documents are read from a file, and the copy kept is only the text.
            var scratch = Path.Combine(Path.GetTempPath(), "ralrorex-chat-" + Guid.NewGuid().ToString("N") +
                Path.GetExtension(name));
            // AttachmentReader reads from a path, so the bytes go to a uniquely named temporary
            // file that keeps the original extension.
            File.WriteAllBytes(scratch, bytes);

            try
            {
                var attachment = AttachmentReader.Read(scratch);
                attachment.Name = name;
                _pending.Add(attachment);
            }
            finally
            {
                // The temporary file is deleted even when reading it fails.
                File.Delete(scratch);
            }

            SendPending();
        }
        catch (Exception ex)
        {
            // Any failure, including an image that cannot be decoded, is shown to the user, and
            // nothing is attached.
            RalrorexDialog.Show(this, $"{name}: {ex.Message}", "Ralrorex Chat", MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>Any image, as PNG bytes.</summary>
    private static byte[] ToPng(byte[] image)
    {
        // OnLoad decodes everything up front. Only the first frame is taken, so an animated GIF
        // becomes a still picture.
        var frame = BitmapDecoder.Create(new MemoryStream(image),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(frame);
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>An attached image, capped on its long side, for the model to read.</summary>
    private static byte[] Shrink(byte[] png, int maxSide)
    {
        var frame = BitmapDecoder.Create(new MemoryStream(png),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];

        // For a 4000×3000 image and a cap of 1600, the scale is 1600/4000 = 0.4, giving 1600×1200.
        // Images already within the cap are returned unchanged.
        var scale = Math.Min(1.0, (double)maxSide / Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale >= 1.0) return png;

        var scaled = new TransformedBitmap(frame,
            new System.Windows.Media.ScaleTransform(scale, scale));

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(scaled));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
