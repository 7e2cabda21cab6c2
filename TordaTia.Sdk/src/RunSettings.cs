using System.Text;

namespace TordaTia.Sdk;

// How a run is launched: its arguments, working directory, extra environment
// variables and context path.
public sealed record RunSettings
{
    public static RunSettings Empty { get; } = new();

    public string Arguments { get; init; } = "";

    public string? WorkingDirectory { get; init; }

    // Extra environment variables, keyed by their exact names.
    public IReadOnlyDictionary<string, string> Environment { get; init; } = new Dictionary<string, string>();

    public string? ContextPath { get; init; }

    // Normalization for the context text box: trim, backslashes read as '/',
    // always rooted with a single leading '/'. Blank means no context.
    public static string? NormalizeContextPath(string? typed)
    {
        if (typed is null || typed.Trim().Length == 0)
        {
            return null;
        }
        // Example: " \app\sub\ " becomes "/app/sub". A lone "/" becomes "/", since trimming
        // slashes leaves nothing.
        return '/' + typed.Trim().Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// Re-split on every read.
    /// </summary>
    public IReadOnlyList<string> ArgumentList => SplitArguments(Arguments);

    // Word-splitting for run arguments: blank-separated tokens, with groups
    // quoted with "..." or '...' held as one argument. A backslash before a
    // double quote makes that quote part of the argument (outside quotes and
    // inside double quotes); every other backslash stays as typed, so a
    // Windows path such as "C:\Games\Mods" survives unmangled.
    public static IReadOnlyList<string> SplitArguments(string commandLine)
    {
        var arguments = new List<string>();
        var current = new StringBuilder();
        bool inArgument = false;
        char? quote = null;
        // A quote may open mid-token and joins with its neighbours: a"b c"d is one argument, "ab
        // cd". An unclosed quote runs to the end of the line.
        for (int i = 0; i < commandLine.Length; i++)
        {
            char ch = commandLine[i];
            if (quote != null)
            {
                if (ch == quote)
                {
                    quote = null;
                }
                else if (ch == '\\' && quote == '"' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    current.Append(commandLine[++i]);
                }
                else
                {
                    current.Append(ch);
                }
            }
            else if (char.IsWhiteSpace(ch))
            {
                if (inArgument)
                {
                    arguments.Add(current.ToString());
                }
                current.Clear();
                inArgument = false;
            }
            else
            {
                inArgument = true;
                // Setting inArgument first means "" yields an empty argument rather than none.
                if (ch == '"' || ch == '\'')
                {
                    quote = ch;
                }
                else if (ch == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    current.Append(commandLine[++i]);
                }
                else
                {
                    current.Append(ch);
                }
            }
        }
        // Flushes the last token. Empty or all-blank input gives an empty list.
        if (inArgument)
        {
            arguments.Add(current.ToString());
        }
        return arguments;
    }
}
