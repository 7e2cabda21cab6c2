using System.Text;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Java;

/// <summary>
/// What the designers need to read and edit in Java source (and, for indentation and line
/// endings, in their markup): a class's methods, its imports, and where new text goes. The code
/// is read with its strings and comments blanked, so braces and names inside them don't count.
/// </summary>
internal static class JavaSource
{
    /// <summary>
    /// The offset just past the opening brace of <paramref name="method"/>'s body in the class
    /// <paramref name="className"/>; null when the class has no such method, or there's no such
    /// class.
    /// </summary>
    public static int? MethodBody(string code, string className, string method)
    {
        var blank = Code(code);
        if (ClassBody(blank, className) is not var (open, close))
        {
            return null;
        }
        var depth = 0;
        for (var i = open; i < close; i++)
        {
            var c = blank[i];
            if (c == '{') depth++;
            else if (c == '}') depth--;
            // Only the class's own members count, not a method of a nested or anonymous class.
            else if (depth == 0 && IsNameAt(blank, i, method))
            {
                var after = i + method.Length;
                while (after < close && char.IsWhiteSpace(blank[after])) after++;
                if (after >= close || blank[after] != '(') continue;
                var parenthesis = Matching(blank, after, '(', ')');
                if (parenthesis < 0) return null;
                // After the parameters come at most a throws clause and then the body; a ';' or
                // '=' means a call or a field, not the declaration.
                for (var j = parenthesis + 1; j < close; j++)
                {
                    if (blank[j] == '{') return j + 1;
                    if (blank[j] is ';' or '=' or ')' or '}') break;
                }
            }
        }
        return null;
    }

    /// <summary>The code with <c>import <paramref name="type"/>;</c> added, unless the type needs none or is imported already.</summary>
    public static string EnsureImport(string code, string type)
    {
        var dot = type.LastIndexOf('.');
        if (dot < 0)
        {
            return code;
        }
        var package = type[..dot];
        var blank = Code(code);
        var declared = PackageLine().Match(blank);
        if (package == "java.lang" || (declared.Success && declared.Groups[1].Value == package)
            || Regex.IsMatch(blank, @"^\s*import\s+(" + Regex.Escape(type) + "|" + Regex.Escape(package) + @"\.\*)\s*;", RegexOptions.Multiline))
        {
            return code;
        }
        var newline = Newline(code);
        var imports = ImportLine().Matches(blank);
        if (imports.Count > 0)
        {
            // After the last import, on a line of its own.
            var end = LineEnd(code, imports[^1].Index + imports[^1].Length);
            return code.Insert(end, "import " + type + ";" + newline);
        }
        if (declared.Success)
        {
            var end = LineEnd(code, declared.Index + declared.Length);
            return code.Insert(end, newline + "import " + type + ";" + newline);
        }
        return "import " + type + ";" + newline + newline + code;
    }

    /// <summary>
    /// The code with the method added at the end of the class, unless the class has it already;
    /// and where the caret goes: the method's first line inside its body. <paramref name="lines"/>
    /// are the method's lines, unindented; the one that is <c>|</c> is where the caret goes.
    /// </summary>
    public static (string Code, int Offset) EnsureMethod(string code, string className, string method, IReadOnlyList<string> lines)
    {
        if (MethodBody(code, className, method) is { } body)
        {
            return (code, BodyOffset(code, body));
        }
        var blank = Code(code);
        if (ClassBody(blank, className) is not var (open, close))
        {
            throw new TordaTia.Sdk.DesignEditException("There's no class " + className + " in the code file.");
        }
        var newline = Newline(code);
        var classIndent = IndentAt(code, close);
        var unit = "    ";
        // The class's first member gives the indentation members have.
        var first = open;
        while (first < close && char.IsWhiteSpace(blank[first])) first++;
        var indent = first < close ? IndentAt(code, first) : classIndent + unit;
        if (indent.Length <= classIndent.Length) indent = classIndent + unit;
        // The method goes on the lines before the class's closing brace.
        var lineStart = code.LastIndexOf('\n', Math.Max(0, close - 1)) + 1;
        var ownLine = code[lineStart..close].Trim().Length == 0;
        var insertAt = ownLine ? lineStart : close;
        var before = code[..insertAt].TrimEnd(' ', '\t');
        var text = new StringBuilder(ownLine ? "" : newline);
        if (!before.EndsWith('{') && !before.EndsWith(newline + newline, StringComparison.Ordinal))
        {
            text.Append(newline);
        }
        var caret = -1;
        foreach (var line in lines)
        {
            if (line == "|")
            {
                text.Append(indent).Append(unit);
                caret = insertAt + text.Length;
            }
            else
            {
                text.Append(indent).Append(line);
            }
            text.Append(newline);
        }
        if (!ownLine)
        {
            text.Append(classIndent);
        }
        return (code.Insert(insertAt, text.ToString()), caret >= 0 ? caret : insertAt + text.Length);
    }

    /// <summary>
    /// The code with every comment, string, text block and character literal blanked to spaces
    /// (line breaks kept), so offsets into it are offsets into the code.
    /// </summary>
    public static string Code(string code)
    {
        var result = code.ToCharArray();
        var i = 0;
        void Blank(int from, int to)
        {
            for (var k = from; k < to && k < result.Length; k++)
            {
                if (result[k] is not ('\n' or '\r')) result[k] = ' ';
            }
        }
        while (i < code.Length)
        {
            var c = code[i];
            if (c == '/' && i + 1 < code.Length && code[i + 1] == '/')
            {
                var end = code.IndexOf('\n', i);
                end = end < 0 ? code.Length : end;
                Blank(i, end);
                i = end;
            }
            else if (c == '/' && i + 1 < code.Length && code[i + 1] == '*')
            {
                var end = code.IndexOf("*/", i + 2, StringComparison.Ordinal);
                end = end < 0 ? code.Length : end + 2;
                Blank(i, end);
                i = end;
            }
            else if (c == '"' && string.CompareOrdinal(code, i, "\"\"\"", 0, 3) == 0)
            {
                var end = code.IndexOf("\"\"\"", i + 3, StringComparison.Ordinal);
                end = end < 0 ? code.Length : end + 3;
                Blank(i + 1, end - 1);
                i = end;
            }
            else if (c is '"' or '\'')
            {
                var end = i + 1;
                while (end < code.Length && code[end] != c && code[end] != '\n')
                {
                    end += code[end] == '\\' ? 2 : 1;
                }
                end = Math.Min(end, code.Length);
                // The quotes stay, so a blanked string still reads as one.
                Blank(i + 1, end);
                i = end + 1;
            }
            else
            {
                i++;
            }
        }
        return new string(result);
    }

    /// <summary>Where the caret goes in a body that opens at <paramref name="openBraceEnd"/>: past the indentation of the line after the brace.</summary>
    public static int BodyOffset(string text, int openBraceEnd)
    {
        var start = text.IndexOf('\n', openBraceEnd);
        if (start < 0)
        {
            return openBraceEnd;
        }
        var offset = start + 1;
        while (offset < text.Length && text[offset] is '\t' or ' ')
        {
            offset++;
        }
        return offset;
    }

    /// <summary>The leading whitespace of the line <paramref name="offset"/> is on.</summary>
    public static string IndentAt(string text, int offset)
    {
        var start = text.LastIndexOf('\n', Math.Max(0, Math.Min(text.Length, offset) - 1)) + 1;
        var end = start;
        while (end < text.Length && text[end] is '\t' or ' ')
        {
            end++;
        }
        return text[start..end];
    }

    /// <summary>The text's line ending: CRLF when it has any, otherwise LF.</summary>
    public static string Newline(string text) => text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

    /// <summary>The class's body in blanked code: just past its '{', and its '}'.</summary>
    private static (int Open, int Close)? ClassBody(string blank, string className)
    {
        foreach (Match match in Regex.Matches(blank, @"\b(class|enum|record|interface)\s+" + Regex.Escape(className) + @"\b"))
        {
            var brace = blank.IndexOf('{', match.Index + match.Length);
            if (brace < 0) continue;
            var close = Matching(blank, brace, '{', '}');
            if (close >= 0) return (brace + 1, close);
        }
        return null;
    }

    private static int Matching(string blank, int open, char opening, char closing)
    {
        var depth = 0;
        for (var i = open; i < blank.Length; i++)
        {
            if (blank[i] == opening) depth++;
            else if (blank[i] == closing && --depth == 0) return i;
        }
        return -1;
    }

    private static bool IsNameAt(string text, int index, string name) =>
        string.CompareOrdinal(text, index, name, 0, name.Length) == 0
        && (index == 0 || !IsNamePart(text[index - 1]))
        && (index + name.Length >= text.Length || !IsNamePart(text[index + name.Length]));

    private static bool IsNamePart(char c) => char.IsLetterOrDigit(c) || c is '_' or '$';

    private static int LineEnd(string text, int offset)
    {
        var end = text.IndexOf('\n', offset);
        return end < 0 ? text.Length : end + 1;
    }

    private static Regex PackageLine() => new(@"^\s*package\s+([\w.]+)\s*;", RegexOptions.Multiline);

    private static Regex ImportLine() => new(@"^[ \t]*import\s+(static\s+)?[\w.*]+\s*;", RegexOptions.Multiline);
}
