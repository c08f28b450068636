using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralrorex.Shared;

namespace Ralrorex.Note.App.Services;

/// <summary>The talking line between the host and the page in <c>Note/Editor</c>.</summary>
///
/// <para>Only that folder is reachable, through the <c>https://note.ralrorex/</c> address.</para>
internal sealed class EditorBridge
{
    private const string Host = "note.ralrorex";

    private readonly WebView2 _view;
    private int _nextRequest;
    private readonly Dictionary<string, TaskCompletionSource<JsonObject>> _pending = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting Ready does not run inside the
    /// WebMessageReceived handler. The source is never replaced, so only the first "ready" counts.
    /// </summary>
    private TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public event Action<JsonObject>? Message;

    /// <summary>Files dropped onto the editor, already reduced to real paths.</summary>
    public event Action<IReadOnlyList<string>>? FilesDropped;

    public EditorBridge(WebView2 view)
    {
        _view = view;
    }

    /// <summary>The page has announced itself; until this, posting to it would lose the message.</summary>
    public Task Ready => _ready.Task;

    public async Task InitializeAsync(string userDataFolder)
    {
        Directory.CreateDirectory(userDataFolder);

        // A null browser folder uses the installed WebView2 runtime. The user data folder is
        // created above because it is passed in here.
        var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
        await _view.EnsureCoreWebView2Async(environment);
        var core = _view.CoreWebView2!;

        // The editor is not a browser.
        var settings = core.Settings;
        settings.AreDevToolsEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.IsGeneralAutofillEnabled = false;
        settings.IsPasswordAutosaveEnabled = false;
        settings.AreDefaultContextMenusEnabled = true;

        var editorFolder = Path.Combine(AppContext.BaseDirectory, "Note", "Editor");
        // Deny keeps pages from other origins from loading files out of the editor folder; only
        // the virtual host itself serves them.
        core.SetVirtualHostNameToFolderMapping(Host, editorFolder, CoreWebView2HostResourceAccessKind.Deny);

        // Any navigation off the virtual host is cancelled, including links clicked inside a note.
        core.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith("https://" + Host + "/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        // Requests for new windows are marked handled, so no popup opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.WebMessageReceived += OnWebMessage;

        // The page posts "ready" once loaded; until then Ready stays pending.
        core.Navigate("https://" + Host + "/editor.html");
    }

    public void Post(object message)
    {
        var core = _view.CoreWebView2;
        // Before the core exists, the message is dropped without notice. Callers that need
        // delivery should await Ready first.
        core?.PostWebMessageAsJson(JsonSerializer.Serialize(message));
    }

    /// <summary>A toolbar or menu command. <c>focus</c> puts the caret in the text.</summary>
    public void Command(string name) => Post(new { type = "command", name });

    /// <summary>Put the caret in the text box.</summary>
    public void FocusEditor()
    {
        if (_view.CoreWebView2 is null)
        {
            return;
        }

        _view.Focus();
        // Input priority lets WPF finish moving focus to the control before the page is told to
        // put the caret in the text.
        _view.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => Command("focus"));
    }

    /// <summary>The editor asking for the text of a note.</summary>
    public async Task<string?> GetTextAsync(string id)
    {
        var reply = await RequestAsync(new JsonObject { ["type"] = "getText", ["id"] = id });
        return reply["text"]?.GetValue<string>();
    }

    public async Task<string> GetSelectionAsync()
    {
        var reply = await RequestAsync(new JsonObject { ["type"] = "getSelection" });
        return reply["text"]?.GetValue<string>() ?? string.Empty;
    }

    private async Task<JsonObject> RequestAsync(JsonObject request)
    {
        await Ready;
        // Interlocked keeps ids unique across threads: "r1", "r2", and so on.
        var id = "r" + Interlocked.Increment(ref _nextRequest);
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before posting, so even an immediate reply finds it.
        _pending[id] = tcs;
        request["requestId"] = id;
        _view.CoreWebView2!.PostWebMessageAsJson(request.ToJsonString());

        // The editor answers quickly; if it does not, the caller is not the thing to be stuck behind it.
        var finished = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(10)));
        // The entry is removed on both outcomes. A reply arriving after the timeout finds no entry
        // and goes to Message instead.
        _pending.Remove(id);
        if (finished != tcs.Task)
        {
            throw new TimeoutException("The editor did not answer.");
        }

        // The task has already finished here, so this await only unwraps the result.
        return await tcs.Task;
    }

    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonObject? message;
        // Malformed JSON is ignored, and so is valid JSON that is not an object, such as an array
        // or a bare string.
        try { message = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; } catch (JsonException) { return; }
        if (message is null)
        {
            return;
        }

        var type = message["type"]?.GetValue<string>();

        if (type == "ready")
        {
            // TrySetResult makes a repeated "ready" harmless.
            _ready.TrySetResult();
        }
        else
        {
            if (type == "drop")
            {
                // The actual files behind the drag come with the message, so the page
                // is not trusted with a path of its own.
                List<string> paths = e.AdditionalObjects?.OfType<CoreWebView2File>()
                    .Select(file => file.Path).Where(File.Exists).ToList() ?? [];
                if (paths.Count > 0)
                {
                    FilesDropped?.Invoke(paths);
                }
                return;
            }

            // Only replies carrying a known request id are taken here. Everything else falls
            // through to Message.
            if (message["requestId"]?.GetValue<string>() is { } id && _pending.TryGetValue(id, out var tcs))
            {
                tcs.TrySetResult(message);
                return;
            }
        }

        Message?.Invoke(message);
    }
}
