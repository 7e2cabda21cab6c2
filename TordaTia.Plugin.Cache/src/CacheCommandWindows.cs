using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cache;

/// <summary>Tracks the command windows open on Redis servers: one document per window, kept until it closes.</summary>
internal sealed class CacheCommandWindows(IPluginContext context)
{
    /// <summary>One command window per document.</summary>
    private readonly Dictionary<IDocument, CacheCommandWindow> _windows = [];
    private int _count;

    public IReadOnlyCollection<CacheCommandWindow> Windows => _windows.Values;

    /// <summary>A new command window on <paramref name="session"/>'s database <paramref name="database"/>.</summary>
    public async Task<CacheCommandWindow?> OpenAsync(CacheSession session, int database)
    {
        // The counter moves on even when no document is made, so numbering can skip.
        IDocument? document = await context.Documents.NewAsync($"Commands{++_count}.redis", "");
        if (document is null)
        {
            context.Shell.SetStatus("A command window couldn't be opened here.");
            return null;
        }
        var window = new CacheCommandWindow(document, session, database, context.Shell);
        _windows[document] = window;
        document.Closed += (_, _) => _windows.Remove(document);
        return window;
    }
}

/// <summary>
/// A document whose lines are Redis commands, written as redis-cli takes them. Run (F5) sends the selection, or every
/// line, one command a line; the answers show below, as redis-cli writes them. A read-only connection refuses a
/// command that changes data.
/// </summary>
internal sealed class CacheCommandWindow
{
    private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
    private readonly TextBox _output;
    private readonly Button _run;
    private readonly TextBlock _status;
    private bool _running;

    public CacheCommandWindow(IDocument document, CacheSession session, int database, IShell shell)
    {
        Document = document;
        Session = session;
        Database = database;

        var toolbar = new ToolWindowToolbar(shell);
        _run = toolbar.AddAction("run", "Run", $"Run the selection, or every line ({KeyGestures.ForPlatform("F5")})");
        _run.Click += async (_, _) => await RunAsync();
        toolbar.AddAction("delete", "Clear", "Clear the answers").Click += (_, _) => _output!.Text = "";
        toolbar.AddSeparator();
        toolbar.AddItem(new TextBlock
        {
            Text = $"{session.Connection.ServerName} · db{database}{(session.Connection.ReadOnly ? " · read-only" : "")}",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0),
        });
        _output = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = Mono,
            FontSize = 12,
            BorderThickness = new Thickness(0),
        };
        _status = new TextBlock { Margin = new Thickness(8, 2), Text = "Ready." };
        Document.SetPanels(new DocumentPanels { Top = toolbar, Bottom = _output, Status = _status });
        Document.SetKeyHandler("F5", RunAsync);
        Document.SetKeyHandler("Ctrl+Enter", RunAsync);
    }

    public IDocument Document { get; }
    public CacheSession Session { get; }
    public int Database { get; }

    /// <summary>Everything the window has answered so far.</summary>
    internal string Output => _output.Text ?? "";

    /// <summary>Runs the selection, or the whole text, a command a line; <c>#</c> starts a comment line.</summary>
    public async Task RunAsync()
    {
        if (_running) return;
        var (selection, _, _) = Document.Selection;
        var script = selection.Length > 0 ? selection : Document.Text;
        var answers = new StringBuilder();
        _running = true;
        _run.IsEnabled = false;
        _status.Text = "Running…";
        int count = 0;
        try
        {
            foreach (var raw in script.ReplaceLineEndings("\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                count++;
                answers.Append(Session.Connection.ServerName).Append(Database == 0 ? "" : $"[{Database}]").Append("> ").Append(line).Append('\n');
                var arguments = Split(line);
                string answer;
                if (arguments is null)
                    answer = "Invalid argument(s)";
                else
                {
                    try
                    {
                        answer = await Task.Run(() => Session.ExecuteAsync(Database, arguments));
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        answer = "(error) " + ex.Message;
                    }
                }
                answers.Append(answer).Append("\n\n");
            }
        }
        finally
        {
            _running = false;
            _run.IsEnabled = true;
        }
        _output.Text = (_output.Text ?? "") + answers;
        _output.CaretIndex = _output.Text.Length;
        _status.Text = count == 1 ? "1 command run." : $"{count.ToString(CultureInfo.InvariantCulture)} commands run.";
    }

    /// <summary>
    /// A command line split into its arguments as redis-cli splits it: at spaces, a "double-quoted" argument taking
    /// \n, \t, \", \\ and \xhh escapes, a 'single-quoted' one taken as typed. Null when a quote isn't closed, or a
    /// closing quote isn't followed by a space.
    /// </summary>
    internal static IReadOnlyList<string>? Split(string line)
    {
        var arguments = new List<string>();
        var i = 0;
        while (true)
        {
            while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
            if (i >= line.Length) return arguments;
            var argument = new StringBuilder();
            if (line[i] is '"' or '\'')
            {
                var quote = line[i++];
                var closed = false;
                while (i < line.Length)
                {
                    var c = line[i++];
                    if (c == quote) { closed = true; break; }
                    if (quote == '"' && c == '\\' && i < line.Length)
                    {
                        var escaped = line[i++];
                        if (escaped == 'x' && i + 1 < line.Length
                            && byte.TryParse(line.AsSpan(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                        {
                            argument.Append((char)b);
                            i += 2;
                            continue;
                        }
                        argument.Append(escaped switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'a' => '\a', _ => escaped });
                        continue;
                    }
                    if (quote == '\'' && c == '\\' && i < line.Length && line[i] == '\'')
                    {
                        argument.Append('\'');
                        i++;
                        continue;
                    }
                    argument.Append(c);
                }
                // A closing quote must end the argument.
                if (!closed || (i < line.Length && !char.IsWhiteSpace(line[i]))) return null;
            }
            else
            {
                while (i < line.Length && !char.IsWhiteSpace(line[i])) argument.Append(line[i++]);
            }
            arguments.Add(argument.ToString());
        }
    }
}
