/*
 * Exercises the studio's editor layer under Avalonia's headless xUnit runner. It covers opening,
 * editing and saving files through DocumentService, whole-buffer replacement, choosing a
 * highlighting scope, the freedesktop trash, line-buffered parsing of build output and automatic
 * tag completion. Documents() wires a DocumentService to a recording Shell and a SettingsStore in
 * a fresh temp folder, so each test starts with no open documents and no recent files.
 * RecordingPane and LineParser let the parsing test compare what reaches the pane with the lines
 * the parser is given.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using AvaloniaEdit;
using TordaTia.Sdk;
using TordaTia.Core;
using TordaTia.Studio.Services;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class EditorTests
{
    /// <summary>
    /// Each call makes its own temp subdirectory, so two files with the same name can exist side by
    /// side, as the trash test needs.
    /// </summary>
    private static string TempFile(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("studio-editor").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Status updates are dropped and prompts answer null. Message boxes record their text in
    /// Messages and return null as if dismissed, so a test can check which warning was shown.
    /// </summary>
    private sealed class Shell : IShell
    {
        public Avalonia.Controls.Window MainWindow { get; } = new();
        public List<string> Messages { get; } = [];
        public void SetStatus(string text) { }
        public Task<string?> ShowMessageAsync(string title, string message, params string[] buttons)
        {
            Messages.Add(message);
            return Task.FromResult<string?>(null);
        }
        public Task<string?> PromptAsync(string title, string label, string initialValue = "") => Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Returns the settings store and shell along with the service, so a test can check recent
    /// files and shown messages.
    /// </summary>
    private static (DocumentService Documents, SettingsStore Settings, Shell Shell) Documents()
    {
        var shell = new Shell();
        var settings = new SettingsStore(Directory.CreateTempSubdirectory("studio-settings").FullName);
        return (new DocumentService(new DockHost(new CommandRegistry()), new LanguageRegistry(), new SyntaxHighlighting(), shell, settings),
            settings, shell);
    }

    [AvaloniaFact]
    public async Task DocumentServiceOpensEditsAndSavesAFile()
    {
        var (documents, settings, _) = Documents();
        var path = TempFile("notes.md", "# Notes\n");

        // Opening makes the document active. Opening the same path again returns that same
        // instance instead of a second one, and the recent files list the path once.
        var document = Assert.IsType<EditorDocument>(await documents.OpenAsync(path));
        Assert.Same(document, documents.Active);
        Assert.Same(document, await documents.OpenAsync(path));
        Assert.Equal("Markdown", document.LanguageName);
        Assert.Equal([path], settings.Current.RecentFiles);

        // An edit through the AvaloniaEdit document marks the document dirty, shown as a trailing
        // " *" in the dock title. Saving all clears both and writes the buffer unchanged.
        document.Editor.Document.Insert(document.Text.Length, "more\n");
        Assert.True(document.IsDirty);
        Assert.Equal("notes.md *", document.Dockable.Title);
        Assert.True(await documents.SaveAllAsync());
        Assert.False(document.IsDirty);
        Assert.Equal("notes.md", document.Dockable.Title);
        Assert.Equal("# Notes\nmore\n", File.ReadAllText(path));
    }

    [AvaloniaFact]
    public async Task SavingKeepsTheByteOrderMarkAndBinaryFilesStayShut()
    {
        var (documents, _, shell) = Documents();
        // The marked file is rewritten with a UTF-8 encoder that emits a byte order mark, and the
        // plain one has none. Both then get the same edit and save.
        var marked = TempFile("marked.txt", "");
        File.WriteAllText(marked, "text", new UTF8Encoding(true));
        var plain = TempFile("plain.txt", "text");

        foreach (var path in new[] { marked, plain })
        {
            var document = (EditorDocument)(await documents.OpenAsync(path))!;
            document.Editor.Document.Insert(0, "more ");
            Assert.True(await documents.SaveAsync(document));
        }
        // After saving, the marked file still starts with the three BOM bytes and then the
        // inserted 'm', while the plain file starts with 'm' itself. So the encoding found on open
        // is kept on save.
        Assert.Equal([0xEF, 0xBB, 0xBF, (byte)'m'], File.ReadAllBytes(marked)[..4]);
        Assert.Equal((byte)'m', File.ReadAllBytes(plain)[0]);

        // Content holding a NUL character is refused. OpenAsync returns null, one message says
        // why, and only the two text documents stay open.
        Assert.Null(await documents.OpenAsync(TempFile("image.bin", "GIF\0\u0001")));
        Assert.Contains("looks like a binary file", Assert.Single(shell.Messages));
        Assert.Equal(2, documents.Open.Count);
    }

    [AvaloniaFact]
    public void ReplaceTextIsOneUndoStepAndRefusedWhenReadOnly()
    {
        // Built with a null path, so no file is involved.
        var document = new EditorDocument(null, "Untitled-1", "abcXdef", new UTF8Encoding(false), new EditorSettings(), new SyntaxHighlighting());
        // The whole-buffer replacement must undo in a single step, back to "abcXdef".
        Assert.True(document.ReplaceText("abcYZdef"));
        Assert.Equal("abcYZdef", document.Text);
        document.Editor.Undo();
        Assert.Equal("abcXdef", document.Text);

        // Once read-only, ReplaceText returns false and leaves the text as it is, and the title
        // gains a read-only suffix.
        document.MakeReadOnly("vbmeta://Sample");
        Assert.False(document.ReplaceText("other"));
        Assert.Equal("Untitled-1 (read-only)", document.Title);
    }

    [AvaloniaFact]
    public void LanguageScopeIsResolvedAndColoured()
    {
        var highlighting = new SyntaxHighlighting();
        var python = new LanguageDefinition("python", "Python", ".py") { TextMateScope = "source.python" };

        // A language that names a TextMate scope resolves to that scope, paired with the
        // language's display name.
        Assert.Equal(new HighlightingChoice("source.python", "Python"), highlighting.Resolve(python, "/src/app.py"));
        // Without a language, the extension picks one of the grammars TextMateSharp ships.
        Assert.Equal("source.json", highlighting.Resolve(null, "/src/data.json")?.Scope);
        // With no language and no known extension there is no highlighting choice.
        Assert.Null(highlighting.Resolve(null, "/src/Makefile"));
        // A language coloured by its own highlighting definition is left to it.
        Assert.Null(highlighting.Resolve(new LanguageDefinition("ini", "INI", ".json") { Highlighting = "INI" }, "/src/a.json"));

        // The unknown first scope is skipped and a later one the theme knows still gives a colour.
        // An unknown scope on its own gives null.
        Assert.NotNull(highlighting.ForegroundFor(["no.such.scope", "entity.name.type.class"]));
        Assert.Null(highlighting.ForegroundFor(["no.such.scope"]));
    }

    [AvaloniaFact]
    public void LanguageGrammarIsUsedUntilForgotten()
    {
        // A minimal grammar that marks the word toy as a keyword, supplied to the language as a
        // stream factory.
        const string grammar = """{ "scopeName": "source.toy", "patterns": [ { "match": "\\btoy\\b", "name": "keyword.toy" } ] }""";
        var highlighting = new SyntaxHighlighting();
        var toy = new LanguageDefinition("toy", "Toy", ".toy")
        {
            TextMateScope = "source.toy",
            TextMateGrammar = () => new MemoryStream(Encoding.UTF8.GetBytes(grammar)),
        };

        // Resolving the language registers its own grammar, which GetGrammar then returns under
        // that scope name.
        Assert.Equal(new HighlightingChoice("source.toy", "Toy"), highlighting.Resolve(toy, "a.toy"));
        Assert.Equal("source.toy", highlighting.GetGrammar("source.toy").GetScopeName());

        // After Forget the scope has no grammar.
        highlighting.Forget("source.toy");
        Assert.Null(highlighting.GetGrammar("source.toy"));
    }

    [Fact]
    public void TrashMovesIntoTheFreedesktopTrashFolder()
    {
        // Points XDG_DATA_HOME at a temp folder so the trash is created there. Environment
        // variables are process-wide, so the previous value is restored in finally.
        var data = Directory.CreateTempSubdirectory("studio-xdg").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try
        {
            // Two files with the same name in different folders force a name collision in the
            // trash.
            var first = TempFile("old notes.txt", "one");
            var second = Path.Combine(Path.GetDirectoryName(first)!, "again", "old notes.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(second)!);
            File.WriteAllText(second, "two");

            Trash.Send(first);
            Trash.Send(second);

            Assert.False(File.Exists(first));
            // The first file keeps its name under Trash/files. The second collides and is stored
            // as "old notes.2.txt", with the counter placed before the extension.
            Assert.Equal("one", File.ReadAllText(Path.Combine(data, "Trash", "files", "old notes.txt")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(data, "Trash", "files", "old notes.2.txt")));
            // The .trashinfo record has the header, the original path with spaces written as %20,
            // and a deletion date. Sending a file that is already gone throws
            // FileNotFoundException.
            var info = File.ReadAllLines(Path.Combine(data, "Trash", "info", "old notes.txt.trashinfo"));
            Assert.Equal("[Trash Info]", info[0]);
            Assert.Equal("Path=" + first.Replace(" ", "%20"), info[1]);
            Assert.StartsWith("DeletionDate=", info[2]);
            Assert.Throws<FileNotFoundException>(() => Trash.Send(first));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
        }
    }

    [Fact]
    public void OutputIsParsedByWholeLinesAndTheLastOneOnComplete()
    {
        // seen logs every line handed to the parser, and found collects the problems the pane
        // reports through its callback.
        var seen = new List<string>();
        var found = new List<BuildProblem>();
        var inner = new RecordingPane();
        var pane = new ParsingOutputPane(inner, new LineParser(seen), found.AddRange);

        // A write with no line break is held back, so the parser sees nothing yet.
        pane.Write("a.cs(1): err");
        Assert.Empty(seen);
        // The CRLF completes the first line, and the break is stripped before parsing. "b.cs(2): "
        // waits until WriteLine ends that line.
        pane.Write("or one\r\nb.cs(2): ");
        pane.WriteLine("error two");
        Assert.Equal(["a.cs(1): error one", "b.cs(2): error two"], seen);
        // A trailing line with no break is parsed only on Complete, which then calls the parser's
        // own Complete.
        pane.Write("c.cs(3): error three");
        pane.Complete();

        Assert.Equal(["a.cs(1): error one", "b.cs(2): error two", "c.cs(3): error three", "<complete>"], seen);
        // Three lines contain "error", so three problems arrive; the parser's Complete adds none.
        Assert.Equal(3, found.Count);
        // The pane itself gets the output unchanged.
        Assert.Equal("a.cs(1): error one\r\nb.cs(2): error two\nc.cs(3): error three", inner.Text.ToString());
    }

    /// <summary>Types <paramref name="typed"/> between <paramref name="before"/> and <paramref name="after"/>; the text and the caret then.</summary>
    private static (string Text, int Caret) Type(string before, string typed, TagCompletion mode, string after = "", bool enabled = true)
    {
        // Builds an editor holding before+after with the caret between the two, and types through
        // the text area so the input goes through the text area as keyboard input does.
        var editor = new TextEditor { Document = new AvaloniaEdit.Document.TextDocument(before + after) };
        // No reference to the completer is kept; the test relies only on its effect on typed
        // input.
        _ = new TagCompleter(editor) { Enabled = enabled, Mode = mode };
        editor.CaretOffset = before.Length;
        editor.TextArea.PerformTextInput(typed);
        return (editor.Text, editor.CaretOffset);
    }

    [AvaloniaFact]
    public void TagCompleterClosesStartTagsAndFinishesCloseTags()
    {
        // The close tag goes after the caret; a '>' inside an attribute value doesn't end the tag.
        Assert.Equal(("<div class=\"a>b\"></div>", 17), Type("<div class=\"a>b\"", ">", TagCompletion.Html));
        // Typing '>' after "<root><item" inserts "</item>" after the caret, which stays at 12,
        // just past the typed '>'.
        Assert.Equal(("<root><item></item>", 12), Type("<root><item", ">", TagCompletion.Xml));
        // "</" is finished with the innermost open element, the caret after it.
        Assert.Equal(("<root><item></item>", 19), Type("<root><item><", "/", TagCompletion.Xml));
    }

    [AvaloniaFact]
    public void TagCompleterLeavesVoidSelfClosedAndClosedElements()
    {
        // A void element in HTML, and a self-closed one anywhere, get no close tag; in XML the same name does.
        Assert.Equal("<p><br>", Type("<p><br", ">", TagCompletion.Html).Text);
        // In XML, br is an ordinary element and gets a close tag.
        Assert.Equal("<br></br>", Type("<br", ">", TagCompletion.Xml).Text);
        Assert.Equal("<a/>", Type("<a/", ">", TagCompletion.Xml).Text);
        // An element that already closes further on keeps its one close tag.
        Assert.Equal("<b></b>", Type("<b", ">", TagCompletion.Xml, after: "</b>").Text);
        // Inside a comment or with the setting off, nothing is added.
        Assert.Equal("<!-- <b>", Type("<!-- <b", ">", TagCompletion.Xml).Text);
        // With the completer disabled, or with mode None, nothing is added.
        Assert.Equal("<b>", Type("<b", ">", TagCompletion.Xml, enabled: false).Text);
        Assert.Equal("<b>", Type("<b", ">", TagCompletion.None).Text);
        // "</" with nothing open stays as typed.
        Assert.Equal("<a></a></", Type("<a></a><", "/", TagCompletion.Xml).Text);
    }

    /// <summary>
    /// Appends every write to Text, so the test can compare it with what the parser saw.
    /// </summary>
    private sealed class RecordingPane : IOutputPane
    {
        public StringBuilder Text { get; } = new();
        public string Name => "Build";
        public void Write(string text) => Text.Append(text);
        /// <summary>
        /// Ends the line with LF. That is why the expected pane text has '\n' after "error two"
        /// while the CRLF written earlier stays.
        /// </summary>
        public void WriteLine(string text = "") => Text.Append(text).Append('\n');
        public void Clear() => Text.Clear();
        public void Activate() { }
    }

    /// <summary>
    /// Logs each line and yields one problem for any line containing "error". Complete logs a
    /// marker and yields nothing.
    /// </summary>
    private sealed class LineParser(List<string> seen) : IBuildOutputParser
    {
        public IEnumerable<BuildProblem> ParseLine(string line)
        {
            seen.Add(line);
            if (line.Contains("error")) yield return new BuildProblem("a.cs", 1, 1, BuildProblemSeverity.Error, line);
        }

        public IEnumerable<BuildProblem> Complete()
        {
            seen.Add("<complete>");
            return [];
        }
    }
}
