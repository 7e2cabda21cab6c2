using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// An <see cref="IOutputPane"/> that mirrors everything written to it through an
/// <see cref="IBuildOutputParser"/> — so the build's errors are collected as a
/// build runs, in whatever form that build reports them — and forwards all output
/// to the inner pane unchanged.
/// </summary>
internal sealed class ParsingOutputPane(
    IOutputPane inner,
    IBuildOutputParser parser,
    Action<IReadOnlyList<BuildProblem>> found) : IOutputPane
{
    private readonly object _gate = new();
    private readonly StringBuilder _partialLine = new();

    public string Name => inner.Name;

    public void Write(string text)
    {
        // The inner pane gets the text unchanged and first, whatever the parser then does with it.
        inner.Write(text);
        Parse(text);
    }

    public void WriteLine(string text = "")
    {
        inner.WriteLine(text);
        // The added line break completes the line, so it is parsed at once.
        Parse(text + "\n");
    }

    /// <summary>
    /// Feeds complete lines to the parser, with a trailing \r trimmed.
    /// Whatever is left after the last line break waits for the next write.
    /// </summary>
    private void Parse(string text)
    {
        List<BuildProblem>? problems = null;

        // The lock keeps the buffer consistent when writes overlap; found is called only after it
        // is released.
        lock (_gate)
        {
            _partialLine.Append(text);
            string pending = _partialLine.ToString();

            int lastBreak = pending.LastIndexOf('\n');
            if (lastBreak < 0)
            {
                return;
            }

            // Example: buffered "a\nb\nc" yields lines "a" and "b" and keeps "c". Text ending in
            // "\n" leaves the buffer empty.
            _partialLine.Clear().Append(pending, lastBreak + 1, pending.Length - lastBreak - 1);
            string[] lines = pending[..lastBreak].Split('\n');

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Output with "\r\n" line endings is split on '\n', and the leftover '\r' is
                // trimmed here.
                Collect(ref problems, () => parser.ParseLine(line.TrimEnd('\r')));
            }
        }

        if (problems is not null)
        {
            // One list per write, passed on only when something was found.
            found(problems);
        }
    }

    /// <summary>
    /// Ends the output: a last line left without a line break is parsed, then the parser hands
    /// over whatever it still held back.
    /// </summary>
    public void Complete()
    {
        List<BuildProblem>? problems = null;
        lock (_gate)
        {
            string last = _partialLine.ToString();
            _partialLine.Clear();
            if (last.Length > 0)
            {
                Collect(ref problems, () => parser.ParseLine(last.TrimEnd('\r')));
            }

            Collect(ref problems, parser.Complete);
        }

        if (problems is not null)
        {
            found(problems);
        }
    }

    public void Clear() => inner.Clear();

    public void Activate() => inner.Activate();

    /// <summary>Runs a parser over one build line, keeping whatever was found.</summary>
    private static void Collect(ref List<BuildProblem>? problems, Func<IEnumerable<BuildProblem>> parse)
    {
        // Problems yielded before an exception are kept. The exception is logged, and the write
        // still goes through.
        try
        {
            foreach (var problem in parse())
            {
                (problems ??= []).Add(problem);
            }
        }
        catch (Exception ex)
        {
            Services.Log.Write($"Build output parser failed: {ex}");
        }
    }
}
