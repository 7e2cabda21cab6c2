using System.IO;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>
/// One parsed <c>describe</c>/<c>it</c>, for the test panel's gutter. Node's
/// suites only nest through calls (<c>describe("outer", () => { describe("inner",
/// …) })</c>), so the parser tracks parentheses.
/// </summary>
internal sealed record NodeTestDeclaration(IReadOnlyList<string> Names, int Line);

internal static partial class NodeTestSource
{
    /// <summary>
    /// Compared case-insensitively, so a file named like FOO.TS counts too.
    /// </summary>
    private static readonly string[] Extensions = [".js", ".mjs", ".cjs", ".ts", ".mts", ".cts", ".jsx", ".tsx"];

    /// <summary>
    /// Folders whose files are a project's build output or dependencies, never its
    /// tests.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "dist", "build", "coverage", "out", ".git",
    };

    /// <summary>
    /// The test files, by name alone — content isn't read: a <c>.test.js</c>, a
    /// <c>.spec.ts</c>, and anything under a <c>__tests__</c>, <c>test</c>, or
    /// <c>tests</c> folder all count.
    /// </summary>
    public static List<string> FindFiles(string folder, IReadOnlyCollection<string> excluded)
    {
        // Shared by every level of the recursion, so results gather in walk order until the sort
        // below.
        var found = new List<string>();
        void Walk(string directory, bool inTestFolder, int depth)
        {
            // A folder that can't be read loses only the entries not yet visited in it; sibling
            // folders are still walked by the parent's loop.
            try
            {
                foreach (var file in Directory.EnumerateFiles(directory))
                    if (Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)
                        && (inTestFolder || IsTestName(Path.GetFileName(file))))
                        found.Add(file);
                // The root is depth 0. A folder at depth 8 still has its files listed, but its
                // subfolders are not entered.
                if (depth >= 8) return;
                foreach (var child in Directory.EnumerateDirectories(directory))
                {
                    var name = Path.GetFileName(child);
                    // Hidden folders are skipped. Exclusions match a child's full path, ignoring
                    // case, not its bare name.
                    if (SkippedFolders.Contains(name) || name.StartsWith('.')
                        || excluded.Contains(child, StringComparer.OrdinalIgnoreCase)) continue;
                    // Once inside a test folder, every script file below it counts, whatever its
                    // name.
                    Walk(child, inTestFolder || name == "__tests__" || name is "test" or "tests", depth + 1);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        Walk(folder, false, 0);
        // Sorted so the list doesn't depend on the order the file system enumerates in.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    private static bool IsTestName(string fileName)
    {
        // For example, "login.test.js" gives "login.test", and "test.js" gives "test".
        var name = Path.GetFileNameWithoutExtension(fileName);
        return name.EndsWith(".test", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith(".spec", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith("-test", StringComparison.OrdinalIgnoreCase)
               || name.EndsWith("_test", StringComparison.OrdinalIgnoreCase)
               || name.StartsWith("test-", StringComparison.OrdinalIgnoreCase)
               || name.Equals("test", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Every declaration the panel should see, in file order. A test's line is the
    /// call's own, so the gutter marks where the test is written rather than the
    /// end of whatever callback happens to contain it.
    /// </summary>
    public static List<NodeTestDeclaration> Parse(string source)
    {
        // The calls are matched on the masked copy. Names are still cut from the source, because
        // masking blanks the literals that hold them.
        var code = MaskCommentsAndStrings(source);
        var suites = new List<(int Start, int Closing, string Name)>();
        var tests = new List<(int Start, string Name)>();
        foreach (System.Text.RegularExpressions.Match call in Call().Matches(code))
        {
            // Jest's .each rows are skipped, as the summary of Call explains.
            if (call.Groups["modifier"].Captures.Any(c => c.Value.Contains("each", StringComparison.Ordinal)))
                continue;
            var open = call.Index + call.Length - 1; // the regex ends on the '('
            var name = ReadName(source, open + 1);
            // If the first argument isn't a plain literal, the call is dropped. A dropped suite
            // then leaves no name in its tests' chains.
            if (name is null) continue;
            // A suite spans from its call to its closing paren. Tests inside that span are its
            // members.
            if (call.Groups["kind"].Value is "describe" or "suite" or "context")
                suites.Add((call.Index, ClosingParen(code, open), name));
            else
                tests.Add((call.Index, name));
        }
        return [.. tests.Select(test =>
        {
            var chain = new List<string>();
            // Suites are found by containment and ordered by start, so the outermost comes first.
            // With outer at 0..200, inner at 30..150 and a test at 60, the chain is outer, inner,
            // test.
            chain.AddRange(suites.Where(s => s.Start < test.Start && test.Start < s.Closing)
                                 .OrderBy(s => s.Start).Select(s => s.Name));
            chain.Add(test.Name);
            return new NodeTestDeclaration([.. chain], LineOf(source, test.Start));
        })];
    }

    /// <summary>
    /// The string literal's value, quote marks and escapes resolved: that's what
    /// the runners' <c>--test-name-pattern</c>s and reporters use, so the panel's
    /// names have to match it. A backtick literal with an interpolation isn't a
    /// plain name, and reads as none.
    /// </summary>
    private static string? ReadName(string source, int index)
    {
        while (index < source.Length && char.IsWhiteSpace(source[index])) index++;
        if (index >= source.Length || source[index] is not ('"' or '\'' or '`')) return null;
        var quote = source[index];
        var value = new System.Text.StringBuilder();
        for (var i = index + 1; i < source.Length; i++)
        {
            var c = source[i];
            if (c == quote) return value.ToString();
            if (c == '\\' && i + 1 < source.Length)
            {
                // Only \n and \t are translated. Any other escaped character is kept without its
                // backslash, so \' gives '.
                value.Append(source[++i] switch { 'n' => '\n', 't' => '\t', var e => e });
                continue;
            }
            if (quote == '`' && c == '$' && i + 1 < source.Length && source[i + 1] == '{') return null;
            if (c == '\n' && quote != '`') return null; // unterminated; the parse has already gone wrong
            value.Append(c);
        }
        // The source ended before the closing quote.
        return null;
    }

    /// <summary>The index of the paren that closes the one at <paramref name="open"/>.</summary>
    private static int ClosingParen(string code, int open)
    {
        var depth = 0;
        for (var i = open; i < code.Length; i++)
        {
            // This runs on masked code, so parens inside strings and comments are never counted.
            if (code[i] == '(') depth++;
            else if (code[i] == ')' && --depth == 0) return i;
        }
        // An unbalanced call makes its suite run to the end of the file.
        return code.Length;
    }

    private static int LineOf(string source, int index)
    {
        // Lines are 1-based.
        var line = 1;
        for (var i = 0; i < index; i++)
            if (source[i] == '\n') line++;
        return line;
    }

    /// <summary>
    /// The same characters, with comments and string/regex/template literals turned
    /// into spaces — so the calls never match inside them, and the offsets the
    /// caller cuts names from still line up with the original.
    /// </summary>
    internal static string MaskCommentsAndStrings(string source)
    {
        var masked = source.ToCharArray();
        void Blank(int from, int to)
        {
            // The bound on the array guards callers whose end lies past the source.
            for (var i = from; i < to && i < masked.Length; i++)
                if (masked[i] is not ('\n' or '\r')) masked[i] = ' '; // keep the lines aligned
        }
        var i = 0;
        while (i < source.Length)
        {
            var c = source[i];
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                // A line comment stops before its newline, so the newline is kept.
                var end = source.IndexOf('\n', i);
                end = end < 0 ? source.Length : end;
                Blank(i, end); i = end; continue;
            }
            if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                var end = source.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unclosed block comment blanks everything to the end.
                end = end < 0 ? source.Length : end + 2;
                Blank(i, end); i = end; continue;
            }
            if (c is '"' or '\'' or '`')
            {
                var j = i + 1;
                // A backslash skips the next character, so an escaped quote doesn't end the
                // literal.
                while (j < source.Length && source[j] != c && (c == '`' || source[j] != '\n'))
                    j += source[j] == '\\' ? 2 : 1;
                // An escape at the very end can push j past the end, hence the Min.
                Blank(i + 1, Math.Min(j, source.Length)); // the quotes stay to mark the literal
                i = j + 1; continue; // an unterminated literal ends at its line
            }
            i++;
        }
        return new string(masked);
    }

    /// <summary>
    /// The test-declaring calls and their modifiers — <c>it.only</c>,
    /// <c>it.skip</c>, and so on all declare a test. Not Jest's
    /// <c>describe.each\`table\`(name, …)</c>: each row gets its own name, so its
    /// literal's place in the chain isn't knowable from this file alone.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"(?<![\w$.])(?<kind>describe|suite|context|it|test)(?<modifier>\s*\.\s*(?:only|skip|todo|concurrent|sequential|fails|each))*\s*\(")]
    private static partial System.Text.RegularExpressions.Regex Call();
}
