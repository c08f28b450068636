/*
 * Tests for the chat core: building a prompt from a conversation within a character budget,
 * reading attached files into text, storing conversations and their images, and streaming an
 * answer from a chat-completions endpoint. Each test instance gets a temporary folder that exists
 * from construction and is deleted recursively on Dispose. Ask and Answer build user and assistant
 * messages, and Write puts bytes into the folder and returns the path. The streaming test talks to
 * SseServer, an HttpListener on a free loopback port that serves one request and records its body,
 * Authorization header and path.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Ralrorex.Chat.Core;
using Ralrorex.Flow.Core.Ai.Online;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Ralrorex.Tests;

public sealed class ChatTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory creates the folder at once, so Dispose can delete it without checking
    /// that it exists.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-chat-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// With params a question can carry any number of attachments, which are spread into the
    /// message's list.
    /// </summary>
    static ChatMessage Ask(string text, params ChatAttachment[] files) => new() { Role = "user", Text = text, Attachments = [.. files] };
    static ChatMessage Answer(string text) => new() { Role = "assistant", Text = text };

    [Fact]
    public void Prompt_KeepsTheNewestTurnsAndTheNewestFileWithinTheBudget()
    {
        // 15000 characters is more than MaxFileChars, so this file is shortened in the prompt.
        var big = new ChatAttachment { Kind = AttachmentKind.File, Name = "report.txt", Text = new string('r', 15000) };
        // 5000 characters, which in an older turn is cut to 2000, harder than the newest file.
        var old = new ChatAttachment { Kind = AttachmentKind.File, Name = "old.txt", Text = new string('o', 5000) };
        var conversation = new Conversation
        {
            Messages =
            [
                Answer("Hello, how can I help?"),   // a leading answer has nothing to answer
                Ask("first " + new string('x', 3000)),
                Answer("answer one"),
                Ask("second", old),
                Answer("answer two"),
                Ask("Summarise the report", big, new ChatAttachment { Kind = AttachmentKind.Image, Name = "shot.png" }),
            ],
        };

        // The 16000 budget covers every message except the system one, as the sum check below
        // shows. maxTokens is passed through unchanged.
        var prompt = ChatPrompts.Build(conversation, new DateOnly(2026, 5, 1), budgetChars: 16000, maxTokens: 700);
        Assert.Equal((700, "system"), (prompt.MaxTokens, prompt.Messages[0].Role));
        Assert.Contains("2026-05-01", prompt.Messages[0].Content);
        // The first question and everything before it no longer fit; what is kept starts with a question.
        Assert.Equal(["system", "user", "assistant", "user"], prompt.Messages.Select(m => m.Role));
        // The newest question carries its attachments ahead of its own text.
        var newest = prompt.Messages[^1].Content;
        // Removing \r lets the check pass whatever line endings the prompt uses.
        Assert.Contains("<file name=\"report.txt\">\n" + new string('r', ChatPrompts.MaxFileChars) + "\n[… shortened]", newest.Replace("\r", ""));
        Assert.Contains("[picture: shot.png]", newest);
        Assert.EndsWith("Summarise the report", newest);
        // The older file, cut to 2000 characters, sits in the first kept question.
        Assert.Contains(new string('o', 2000) + "\n[… shortened]", prompt.Messages[1].Content.Replace("\r", ""));
        Assert.True(prompt.Messages.Skip(1).Sum(m => m.Content.Length) <= 16000);

        // One paste larger than the budget keeps its start.
        var huge = ChatPrompts.Build(new Conversation { Messages = [Ask(new string('h', 30000))] }, new DateOnly(2026, 5, 1), budgetChars: 1000);
        // A 30000-character paste with a budget of 1000 comes out exactly 1000 characters long.
        Assert.Equal(1000, huge.Messages[^1].Content.Length);

        // ForImage flattens the conversation into one string, phrases the last question as a
        // message sent with a picture, and keeps earlier answers.
        var vision = ChatPrompts.ForImage(conversation, 20);
        Assert.Contains("The user sends this picture and writes:\nSummarise the report", vision.Replace("\r", ""));
        Assert.Contains("answer two", vision);
    }

    [Fact]
    public void Attachments_OfEachKind_AreReadIntoText()
    {
        // UTF-8 with a byte-order mark: the mark is dropped and the text is trimmed at both ends.
        var utf8 = Write("notes.md", Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes("  مرحبا — Grüße \n")).ToArray());
        Assert.Equal("مرحبا — Grüße", AttachmentReader.Read(utf8).Text);
        // Latin-1 bytes, where é is a single byte, still come back as café, and an upper-case
        // extension is accepted.
        var latin = Write("old.TXT", Encoding.Latin1.GetBytes("caf\u00e9"));
        Assert.Equal("café", AttachmentReader.Read(latin).Text);

        // A minimal .docx is a zip holding only word/document.xml, with two paragraphs of text
        // runs.
        var docx = Path.Combine(_dir, "letter.docx");
        using (var zip = ZipFile.Open(docx, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" +
                         "<w:p><w:r><w:t>Dear </w:t></w:r><w:r><w:t>friend,</w:t></w:r></w:p><w:p><w:r><w:t>thank you.</w:t></w:r></w:p></w:body></w:document>");
        var read = AttachmentReader.Read(docx);
        // Runs join with no separator, and paragraphs join with a newline.
        Assert.Equal(("letter.docx", AttachmentKind.File, "Dear friend,\nthank you."), (read.Name, read.Kind, read.Text));

        // PdfPig builds a one-page PDF with real text on it.
        var pdf = new PdfDocumentBuilder();
        var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
        pdf.AddPage(UglyToad.PdfPig.Content.PageSize.A4).AddText("Invoice total 42 EUR", 12, new PdfPoint(50, 700), font);
        Assert.Contains("Invoice total 42 EUR", AttachmentReader.Read(Write("invoice.pdf", pdf.Build())).Text);

        var scan = new PdfDocumentBuilder();
        scan.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
        // A page without text is refused with a message containing "no text".
        Assert.Contains("no text", Assert.Throws<InvalidDataException>(() => AttachmentReader.Read(Write("scan.pdf", scan.Build()))).Message);
        // Whitespace-only text is refused too, and an unknown extension raises
        // NotSupportedException.
        Assert.Throws<InvalidDataException>(() => AttachmentReader.Read(Write("empty.txt", " \n "u8.ToArray())));
        Assert.Throws<NotSupportedException>(() => AttachmentReader.Read(Write("tool.exe", [1, 2, 3])));
        Assert.True(AttachmentReader.IsImage("Shot.PNG"));
        // Image detection ignores case, and images are not read as text.
        Assert.False(AttachmentReader.CanRead("photo.jpg"));

        var long_ = AttachmentReader.Read(Write("long.txt", Encoding.UTF8.GetBytes(new string('a', 200_010))));
        Assert.True(long_.Truncated);
        // Text over 200000 characters is cut to exactly 200000 and flagged Truncated.
        Assert.Equal(200_000, long_.Text!.Length);
    }

    string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Conversations_AreSavedListedNamedAndDeleted()
    {
        // The store points at a subfolder that does not exist yet.
        var store = new ChatStore(Path.Combine(_dir, "conversations"));
        // The title comes from the first question with runs of whitespace collapsed to single
        // spaces.
        var first = new Conversation { Messages = [Ask("  What   is\nthe capital of Egypt and what is it famous for, in short?")] };
        first.NameFromFirstQuestion();
        store.Save(first);
        // SaveImage returns a file name relative to FilesOf(first), the conversation's own folder.
        var image = store.SaveImage(first, [0x89, 0x50, 0x4E, 0x47]);
        Assert.True(File.Exists(Path.Combine(store.FilesOf(first), image)));

        // A question with no text is named after its first attachment.
        var second = new Conversation { Messages = [Ask("", new ChatAttachment { Name = "plan.pdf" })] };
        second.NameFromFirstQuestion();
        // The pause gives the second save a later time, and All lists it first.
        Thread.Sleep(20);
        store.Save(second);
        // A file that is not JSON sits among the conversations. All skips it and still returns
        // both of them.
        File.WriteAllText(Path.Combine(store.Folder, "broken.json"), "{ not json");

        // The collapsed question is cut to 48 characters plus an ellipsis.
        Assert.Equal("What is the capital of Egypt and what is it famo…", first.Title);
        Assert.Equal(["plan.pdf", first.Title], store.All().Select(c => c.Title));
        second.Title = "Renamed";
        second.Messages.Add(Ask("again"));
        // A title set by hand survives a second call to NameFromFirstQuestion.
        second.NameFromFirstQuestion();
        Assert.Equal("Renamed", second.Title);

        store.Delete(first);
        // Delete also removes the conversation's files folder.
        Assert.False(Directory.Exists(store.FilesOf(first)));
        Assert.Equal(["plan.pdf"], store.All().Select(c => c.Title));
    }

    [Fact]
    public async Task AnAnswer_IsStreamedFromTheOnlineModelTheSettingsName()
    {
        // The three pieces include an Arabic word, so UTF-8 is checked across the stream.
        using var server = new SseServer("Hel", "lo ", "مرحبا");
        var online = new OnlineSettings { Enabled = true };
        online.Providers.Add(new OnlineProvider { Id = "local", Name = "Local", BaseUrl = server.Url, Models = [new OnlineModel { Id = "tiny" }] });
        // The model is chosen by a reference string made of the provider id and model id, which
        // Find turns back into the provider and model.
        var settings = new ChatSettings { OnlineModel = new OnlineModelRef("local", "tiny").ToString() };

        // As the chat window asks: the conversation with its file, the online client for the chosen reference.
        var (provider, model) = online.Find(settings.OnlineModel)!.Value;
        // key-1 is sent as a bearer token, and requests time out after 10 s.
        using var client = new OnlineClient(provider, model.Id, "key-1", TimeSpan.FromSeconds(10));
        var conversation = new Conversation { Messages = [Ask("Summarise", new ChatAttachment { Name = "a.txt", Text = "apples" })] };
        var pieces = new List<string>();
        // The second argument is null. pieces.Add receives each streamed piece as it arrives.
        var answer = await client.CompleteAsync(ChatPrompts.Build(conversation, DateOnly.FromDateTime(DateTime.Today),
            budgetChars: 200_000, maxTokens: 4000), null, pieces.Add, CancellationToken.None);

        Assert.Equal(["Hel", "lo ", "مرحبا"], pieces);
        // The final answer is the pieces concatenated.
        Assert.Equal("Hello مرحبا", answer);
        // Name joins the provider name and the model id with a middle dot.
        Assert.Equal("Local · tiny", client.Name);
        var request = JsonNode.Parse(server.Body!)!;
        // The body names the model, carries max_tokens from the prompt and asks for a streamed
        // reply.
        Assert.Equal(("tiny", 4000, true), ((string)request["model"]!, (int)request["max_tokens"]!, (bool)request["stream"]!));
        Assert.Equal("system", (string)request["messages"]![0]!["role"]!);
        Assert.Contains("apples", (string)request["messages"]![1]!["content"]!);
        Assert.Equal("Bearer key-1", server.Authorization);
        // The path is taken after the /v1 base, since the server strips the first three
        // characters.
        Assert.Equal("/chat/completions", server.Path);
    }

    /// <summary>A small chat-completions server on 127.0.0.1 that streams the given pieces as server-sent events.</summary>
    sealed class SseServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public string Url { get; }
        public string? Body, Authorization, Path;

        public SseServer(params string[] pieces)
        {
            // Binding to port 0 lets the system choose a free port, which is read, released and
            // given to HttpListener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Url includes /v1 as the client's base path, while the listener prefix is the root,
            // so any path under it is accepted.
            Url = $"http://127.0.0.1:{port}/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Serves a single request in the background, and the test awaits the client, not this
            // task.
            _ = Task.Run(async () =>
            {
                var context = await _listener.GetContextAsync();
                Body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                Authorization = context.Request.Headers["Authorization"];
                // AbsolutePath starts with /v1, so [3..] leaves /chat/completions.
                Path = context.Request.Url!.AbsolutePath[3..];
                context.Response.ContentType = "text/event-stream";
                // Each piece becomes one server-sent event whose JSON has
                // choices[0].delta.content, and a [DONE] event ends the stream.
                var events = string.Concat(pieces.Select(p => "data: " + new JsonObject
                {
                    ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["content"] = p } }),
                }.ToJsonString() + "\n\n")) + "data: [DONE]\n\n";
                var bytes = Encoding.UTF8.GetBytes(events);
                await context.Response.OutputStream.WriteAsync(bytes);
                // Closing the response ends the stream, so the client's read completes.
                context.Response.Close();
            });
        }

        public void Dispose() => _listener.Close();
    }
}
