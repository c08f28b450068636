/*
 * Tests the note editor's core logic. It checks byte-exact round trips of text files across
 * encodings and line endings, refusal of binary files, untitled numbering, and session tabs with
 * their backups. It also covers naming, numbering and daily versions in the notes folder, picking
 * a language from the file extension, settings with the recent list, and word lists. xUnit creates
 * a new instance for every test, so each test gets its own temp folder, which Dispose deletes.
 * That is why a test can count the files in it.
 */
using System.Text;
using Ralrorex.Note.Core;
using Ralrorex.Shared;

namespace Ralrorex.Tests;

public sealed class NoteTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("ralrorex-note-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData("utf8", "Grüße\nمرحبا\n", LineEnding.Lf)]
    [InlineData("utf8bom", "Grüße\nمرحبا", LineEnding.CrLf)]
    [InlineData("utf16le", "Grüße\nمرحبا\n", LineEnding.CrLf)]
    [InlineData("utf16be", "one\ntwo\n", LineEnding.Cr)]
    [InlineData("cp1252", "Grüße, café\nnaïve\n", LineEnding.CrLf)]
    [InlineData("cp1256", "مرحبا بكم\nشكرا لكم\n", LineEnding.CrLf)]
    public void TextFile_ReadsAndWritesBackTheSameBytes_WithItsEncodingAndLineEndings(string encodingId, string text, LineEnding ending)
    {
        // FromId gives the encoding that Load must later find again from the bytes alone.
        var encoding = TextEncoding.FromId(encodingId);
        var path = Path.Combine(_dir, encodingId + ".txt");
        // The reference bytes are the LF text converted to the target ending and then encoded; the
        // utf16be case, for example, stores one\rtwo\r.
        var original = TextFile.Encode(TextFile.ApplyLineEnding(text, ending), encoding);
        File.WriteAllBytes(path, original);

        // Load must detect both the encoding and the ending and return the text with LF endings.
        var loaded = TextFile.Load(path);
        Assert.Equal(encoding, loaded.Encoding);
        Assert.Equal(ending, loaded.LineEnding);
        Assert.Equal(text, loaded.Text);   // the editor works in LF

        // Saving with the loaded encoding and ending must give back the original bytes exactly.
        TextFile.Save(path, loaded.Text, loaded.Encoding, loaded.LineEnding);
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(_dir));   // the temporary file is gone
    }

    [Fact]
    public void TextFile_RefusesBinaryFiles_AndTellsWhenACodePageCannotHoldTheText()
    {
        var binary = Path.Combine(_dir, "image.bin");
        // 400 bytes cycling through 0 to 8, mostly control bytes including NUL, which Load must
        // reject.
        File.WriteAllBytes(binary, Enumerable.Range(0, 400).Select(i => (byte)(i % 9)).ToArray());
        Assert.Throws<InvalidDataException>(() => TextFile.Load(binary));

        // Windows-1252 has no Arabic letters, so the mixed string fails and the Latin-only one
        // passes; UTF-8 holds both.
        Assert.False(TextFile.CanEncode("café مرحبا", TextEncoding.Windows1252));
        Assert.True(TextFile.CanEncode("café", TextEncoding.Windows1252));
        Assert.True(TextFile.CanEncode("café مرحبا", TextEncoding.Utf8));
        // Mixed line endings: the most common wins, so saving does not turn the file into CR CR LF.
        Assert.Equal(LineEnding.Lf, TextFile.DetectLineEnding("a\nb\nc\r\nd"));
        // Normalizing first turns CRLF and LF alike into LF, so applying CrLf afterwards gives
        // a\r\nb\r\n with no doubled CR.
        Assert.Equal("a\r\nb\r\n", TextFile.ApplyLineEnding(TextFile.NormalizeLineEndings("a\r\nb\n"), LineEnding.CrLf));
    }

    [Fact]
    public void UntitledNames_TakeTheSmallestFreeNumber()
    {
        // With no names taken, numbering starts at 1.
        Assert.Equal(1, UntitledNames.Next([]));
        // Only "Untitled" followed by a plain number counts: 1 and 3 are taken, while "x" and "2
        // copy" are not numbers, so 2 is the smallest free one.
        Assert.Equal(2, UntitledNames.Next(["Untitled 1", "Untitled 3", "Untitled x", "Untitled 2 copy"]));
    }

    [Fact]
    public void Session_KeepsItsTabsAndTheBackupsOfUnsavedText()
    {
        // WriteBackup returns the name that a tab stores in BackupFile; the second backup belongs
        // to no tab in the session.
        var backup = NoteSession.WriteBackup(_dir, "tab1", "unsaved مرحبا\n");
        var stale = NoteSession.WriteBackup(_dir, "gone", "old");
        var session = new NoteSession
        {
            ActiveId = "tab1",
            Tabs =
            [
                new SessionTab { Id = "tab1", Title = "Untitled 1", Dirty = true, PendingNoteShot = true, BackupFile = backup },
                new SessionTab { Id = "tab2", Path = Path.Combine(_dir, "a.txt"), Language = "markdown",
                                 Encoding = TextEncoding.Utf16Le.Id, LineEnding = LineEnding.Lf },
            ],
        };
        session.Save(_dir);
        // CleanBackups runs after the session is saved and judges backups by the tabs it holds;
        // only tab1 names a backup.
        session.CleanBackups(_dir);

        var back = NoteSession.Load(_dir);
        Assert.Equal("tab1", back.ActiveId);
        Assert.Equal(["tab1", "tab2"], back.Tabs.Select(t => t.Id));
        Assert.True(back.Tabs[0].PendingNoteShot);
        // An untitled tab has no Path and is restored only from its backup.
        Assert.Null(back.Tabs[0].Path);
        Assert.Equal((TextEncoding.Utf16Le.Id, LineEnding.Lf, "markdown"), (back.Tabs[1].Encoding, back.Tabs[1].LineEnding, back.Tabs[1].Language));
        Assert.Equal("unsaved مرحبا\n", NoteSession.ReadBackup(_dir, back.Tabs[0].BackupFile));
        Assert.Null(NoteSession.ReadBackup(_dir, stale));   // no tab named it
        Assert.Null(NoteSession.ReadBackup(_dir, null));

        // A corrupt session file loads as an empty session instead of throwing.
        File.WriteAllText(Path.Combine(_dir, "session.json"), "{ broken");
        Assert.Empty(NoteSession.Load(_dir).Tabs);
    }

    [Fact]
    public void NotesFolder_NamesNotesFromTheirFirstWords_NeverOverwrites_AndKeepsOneCopyADay()
    {
        var now = new DateTime(2026, 3, 1, 9, 30, 0);
        // NameFor uses the first nonblank line: the colon and the question mark are dropped, and
        // the slash and the star become single spaces.
        Assert.Equal("Shopping list milk eggs", NoteLibrary.NameFor("\n  Shopping: list/milk*eggs?\nsecond line", now));
        // Text with only whitespace falls back to a name built from now, to the minute, with
        // hyphens in place of colons.
        Assert.Equal("Note 2026-03-01 09-30", NoteLibrary.NameFor(" \n\t", now));
        Assert.Equal("قائمة المشتريات", NoteLibrary.NameFor("قائمة المشتريات\nحليب", now));
        // SafeName returns empty when every character is illegal, and it appends an underscore to
        // a reserved device name such as CON.
        Assert.Equal(string.Empty, NoteLibrary.SafeName("<>?*"));
        Assert.Equal("CON_", NoteLibrary.SafeName("CON"));

        // FreePath returns the plain name while it is free, then numbered names starting at (2).
        var first = NoteLibrary.FreePath(_dir, "Plan", ".txt");
        File.WriteAllText(first, "v1");
        var second = NoteLibrary.FreePath(_dir, "Plan", ".txt");
        Assert.Equal(Path.Combine(_dir, "Plan (2).txt"), second);
        // The except argument lets a file keep its own path when it is saved under the name it
        // already has.
        Assert.Equal(first, NoteLibrary.FreePath(_dir, "Plan", ".txt", except: first));
        Assert.True(NoteLibrary.Contains(_dir, first));
        // Contains is true only for files directly in the folder, not for files in subfolders.
        Assert.False(NoteLibrary.Contains(_dir, Path.Combine(_dir, "sub", "x.txt")));

        // KeepVersion copies the file at most once per date, so the second call on the same day
        // leaves v1 as the only copy.
        NoteLibrary.KeepVersion(_dir, first, now.Date);
        File.WriteAllText(first, "v2");
        NoteLibrary.KeepVersion(_dir, first, now.Date);   // the same day keeps the first copy
        var versions = NoteLibrary.VersionsFolder(_dir, first);
        Assert.Equal("v1", File.ReadAllText(Assert.Single(Directory.GetFiles(versions))));

        File.WriteAllText(second, "newer");
        // Backdating Plan.txt makes Plan (2).txt the newer file, and List puts the newest first.
        File.SetLastWriteTimeUtc(first, DateTime.UtcNow.AddHours(-1));
        Assert.Equal(["Plan (2).txt", "Plan.txt"], NoteLibrary.List(_dir).Select(f => f.Name));

        var renamed = Path.Combine(_dir, "Project.txt");
        File.Move(first, renamed);
        // MoveVersions is called after the file itself is moved and carries its versions folder to
        // the new name.
        NoteLibrary.MoveVersions(_dir, first, renamed);
        Assert.True(Directory.Exists(NoteLibrary.VersionsFolder(_dir, renamed)));
        // A folder that does not exist lists as empty.
        Assert.Empty(NoteLibrary.List(Path.Combine(_dir, "missing")));
    }

    [Fact]
    public void Languages_ArePickedByTheFileExtension()
    {
        // Matching by extension ignores case and the directory; a file with an unknown extension
        // or none at all is plain.
        Assert.Equal("markdown", Languages.ForFile(@"C:\notes\README.MD").Id);
        Assert.Equal("csharp", Languages.ForFile("Program.cs").Id);
        Assert.Equal(Languages.Plain, Languages.ForFile("notes.txt"));
        Assert.Equal(Languages.Plain, Languages.ForFile("Makefile"));
        // ForFile and FromId return the same instance for a language.
        Assert.Same(Languages.ForFile("a.json"), Languages.FromId("json"));
        Assert.Equal(Languages.Plain, Languages.FromId(null));
    }

    [Fact]
    public void Settings_AreSavedAndLoadedBackWithTheHotkey_AndTheRecentListStaysShortAndUnique()
    {
        var file = Path.Combine(_dir, "settings.json");
        // A missing file loads defaults, including the default hotkey.
        var settings = NoteSettings.Load(file);
        Assert.Equal(NoteSettings.DefaultHotkey, settings.NewNoteHotkey);
        // The ToString assertion below shows that 0x4E with Control and Alt prints as Ctrl + Alt +
        // N.
        settings.NewNoteHotkey = new GlobalHotkey(0x4E, KeyModifiers.Control | KeyModifiers.Alt);
        settings.KeepNotesInFolder = false;
        settings.FontFamily = "Cascadia Mono";
        settings.TabSize = 2;
        for (var i = 0; i < NoteSettings.MaxRecent + 5; i++)
            settings.AddRecent($@"C:\f{i}.txt");
        // Re-adding a path that differs only in case moves it to the front with the new spelling,
        // leaves no duplicate and keeps the list at MaxRecent.
        settings.AddRecent(@"c:\F3.TXT");
        settings.Save(file);

        var back = NoteSettings.Load(file);
        Assert.Equal(new GlobalHotkey(0x4E, KeyModifiers.Control | KeyModifiers.Alt), back.NewNoteHotkey);
        Assert.Equal("Ctrl + Alt + N", back.NewNoteHotkey.ToString());
        Assert.False(back.KeepNotesInFolder);
        Assert.Equal(("Cascadia Mono", 2), (back.FontFamily, back.TabSize));
        Assert.Equal(NoteSettings.MaxRecent, back.RecentFiles.Count);
        Assert.Equal(@"c:\F3.TXT", back.RecentFiles[0]);
        Assert.Single(back.RecentFiles, p => p.Equals(@"C:\f3.txt", StringComparison.OrdinalIgnoreCase));
        // NotesFolderPath was never set, so it comes back as the library's default folder.
        Assert.Equal(NoteLibrary.DefaultFolder, back.NotesFolderPath);

        File.WriteAllText(file, "not json");
        // Unparsable settings fall back to defaults, in which KeepNotesInFolder is true.
        Assert.True(NoteSettings.Load(file).KeepNotesInFolder);
    }

    [Fact]
    public void WordLists_GiveTheFirstWordOfEachLine_OnceEach_UpToTheCap()
    {
        // Expected: the BOM is stripped from the first word, the repeated "the" is kept once, "x",
        // "123" and the blank line are dropped, and the cap of 4 stops before "more".
        string[] lines = ["\uFEFFthe 2332", "und 900", "the 12", "x 5", "123 4", "", "في 800", "straße 3", "more 1"];
        Assert.Equal(["the", "und", "في", "straße"], WordLists.Parse(lines, 4));
        Assert.Equal(["ar", "de", "en"], WordLists.All.Select(l => l.Id));
    }

    [Fact]
    public void WordLists_KeepWordsWithCombiningMarks()
        => Assert.Equal(["حسناً", "جداً", "شكراً"], WordLists.Parse(["حسناً 900", "جداً 800", "شكراً 700"], 10));
}
