using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The Java a <see cref="MidpForm"/> becomes: its <c>initComponents</c>, its Variables section,
/// and the <c>commandAction</c>/<c>itemStateChanged</c> dispatch between them.
/// </summary>
internal static partial class MidpCode
{
    private const string Lcdui = "javax.microedition.lcdui.";

    /// <summary>
    /// A Java string literal for arbitrary text: escaped so that <i>any</i> content — a quote, a
    /// backslash, a newline typed into a property field — yields valid Java rather than a
    /// generated file that no longer compiles.
    /// </summary>
    internal static string Literal(string text)
    {
        var builder = new StringBuilder("\"");
        foreach (char ch in text)
        {
            builder.Append(ch switch
            {
                '"' => "\\\"",
                '\\' => "\\\\",
                '\n' => "\\n",
                '\r' => "\\r",
                '\t' => "\\t",
                >= ' ' and <= '~' => ch.ToString(),
                _ => $"\\u{(int)ch:x4}"
            });
        }

        return builder.Append('"').ToString();
    }

    /// <summary>An <c>int</c>-valued attribute, falling back when it is not a number.</summary>
    private static string Number(string? value, string fallback) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? number.ToString(CultureInfo.InvariantCulture) : fallback;

    /// <summary>
    /// A MIDP flags value (<c>Item.LAYOUT_LEFT | Item.LAYOUT_TOP</c>) from
    /// a document's comma-separated member names — <c>|</c>-joined, the Java spelling of a flag
    /// set. Anything that is not a bare member name is dropped, so a hand-edited value cannot
    /// smuggle code into the generated source.
    /// </summary>
    internal static string Flags(string owner, string? value, string fallback)
    {
        // Commas and bars both separate members, so "numeric, password" and "NUMERIC|PASSWORD"
        // give the same result: javax.microedition.lcdui.TextField.NUMERIC |
        // javax.microedition.lcdui.TextField.PASSWORD. The fallback is used only when no member
        // survives.
        var members = (value ?? "").Split([',', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(m => IdentifierPattern().IsMatch(m)).ToList();
        return string.Join(" | ", (members.Count > 0 ? members : [fallback])
            .Select(m => $"{Lcdui}{owner}.{m.ToUpperInvariant()}"));
    }

    /// <summary>
    /// The body of a fresh <c>initComponents</c>: each known item is built and appended, then each
    /// command is built and added. Items of an unknown type are left out.
    /// </summary>
    public static IReadOnlyList<string> InitComponents(MidpForm form)
    {
        var lines = new List<string> { $"setTitle({Literal(form.Title)});" };
        foreach (MidpItem item in form.Items)
        {
            string label = Literal(item["label"] ?? "");
            switch (item.Type)
            {
                case "TextField":
                    lines.Add($"{item.Name} = new {Lcdui}TextField({label}, {Literal(item["text"] ?? "")}, " +
                        $"{Number(item["maxSize"], "32")}, {Flags("TextField", item["constraints"], "ANY")});");
                    break;
                case "DateField":
                    lines.Add($"{item.Name} = new {Lcdui}DateField({label}, {Flags("DateField", item["mode"], "DATE")});");
                    break;
                case "ImageItem":
                {
                    lines.Add($"{item.Name} = new {Lcdui}ImageItem({label}, null, " +
                        $"{Lcdui}Item.LAYOUT_DEFAULT, {Literal(item["altText"] ?? "")});");
                    // A load failure is swallowed. The item is then left without an image rather
                    // than failing initComponents.
                    if (item["image"] is { Length: > 0 } image)
                    {
                        // The leading slash makes Class.getResourceAsStream read the image from the jar's root.
                        lines.Add("try {");
                        lines.Add($"    {item.Name}.setImage({Lcdui}Image.createImage(" +
                            $"{Literal(image.StartsWith('/') ? image : "/" + image)}));");
                        lines.Add("} catch (java.io.IOException e) {");
                        lines.Add("}");
                    }

                    break;
                }
                case "StringItem":
                    lines.Add($"{item.Name} = new {Lcdui}StringItem({label}, {Literal(item["text"] ?? "")}, " +
                        $"{Flags("Item", item["appearance"], "PLAIN")});");
                    break;
                case "ChoiceGroup":
                    lines.Add($"{item.Name} = new {Lcdui}ChoiceGroup({label}, " +
                        $"{Flags("Choice", item["choiceType"], "EXCLUSIVE")});");
                    lines.AddRange(item.Elements.Select(e => $"{item.Name}.append({Literal(e)}, null);"));
                    break;
                case "Gauge":
                    lines.Add($"{item.Name} = new {Lcdui}Gauge({label}, " +
                        $"{(item["interactive"] == "false" ? "false" : "true")}, " +
                        $"{Number(item["maxValue"], "10")}, {Number(item["value"], "0")});");
                    break;
                case "Spacer":
                    lines.Add($"{item.Name} = new {Lcdui}Spacer({Number(item["minWidth"], "10")}, " +
                        $"{Number(item["minHeight"], "10")});");
                    break;
                default:
                    // continue also skips append, because no field exists to append. These cases
                    // must stay in step with the keys of MidpForm.Defaults, which decide which
                    // fields Variables declares.
                    continue;
            }

            lines.Add($"append({item.Name});");
        }

        foreach (MidpCommand command in form.Commands)
        {
            lines.Add($"{command.Name} = new {Lcdui}Command({Literal(command.Label)}, " +
                $"{Flags("Command", command.CommandType, "SCREEN")}, {command.Priority.ToString(CultureInfo.InvariantCulture)});");
            lines.Add($"addCommand({command.Name});");
        }

        // Registered only when something dispatches — the listeners themselves are in Listeners.
        if (form.Commands.Any(c => c.Handler is not null))
        {
            lines.Add("setCommandListener(this);");
        }

        if (form.Items.Any(i => i.Handler is not null))
        {
            lines.Add("setItemStateListener(this);");
        }

        return lines;
    }

    /// <summary>The body of a fresh <c>listeners</c> section — empty for a form that handles nothing.</summary>
    public static IReadOnlyList<string> Listeners(MidpForm form)
    {
        var lines = new List<string>();
        MidpCommand[] handled = form.Commands.Where(c => c.Handler is not null).ToArray();
        if (handled.Length > 0)
        {
            lines.Add($"public void commandAction({Lcdui}Command command, {Lcdui}Displayable displayable) {{");
            // Commands are matched by reference. A handler shared by several commands gets one
            // branch for each of them.
            foreach (MidpCommand command in handled)
            {
                lines.Add($"    if (command == {command.Name}) {{");
                lines.Add($"        {command.Handler}();");
                lines.Add("    }");
            }

            lines.Add("}");
        }

        MidpItem[] changed = form.Items.Where(i => i.Handler is not null).ToArray();
        if (changed.Length > 0)
        {
            lines.Add($"public void itemStateChanged({Lcdui}Item item) {{");
            foreach (MidpItem item in changed)
            {
                lines.Add($"    if (item == {item.Name}) {{");
                lines.Add($"        {item.Handler}();");
                lines.Add("    }");
            }

            lines.Add("}");
        }

        return lines;
    }

    /// <summary>The fields section for a fresh file — one per item of a known type, and one per command.</summary>
    public static IReadOnlyList<string> Variables(MidpForm form)
    {
        var lines = new List<string>();
        lines.AddRange(form.Items.Where(i => MidpForm.Defaults.ContainsKey(i.Type))
            .Select(i => $"private {Lcdui}{i.Type} {i.Name};"));
        lines.AddRange(form.Commands.Select(c => $"private {Lcdui}Command {c.Name};"));
        return lines;
    }

    /// <summary>
    /// Rewrites the three generated regions of <paramref name="code"/> from the document, keeping
    /// every line outside them; then makes the class implement the listeners its handlers need
    /// and adds each handler method it lacks.
    /// </summary>
    /// <remarks>
    /// Regions are located by the <c>//GEN-BEGIN:</c> comments NetBeans writes, at whatever indent
    /// it indented them — so a file written by the previous editor keeps working. A file with no
    /// regions at all gets them inserted into the class body.
    /// </remarks>
    /// <exception cref="FormatException">The code has no class body to put a generated region into.</exception>
    public static string Apply(string code, MidpForm form, string className)
    {
        // One CRLF anywhere makes the whole result CRLF. Working in "\n" keeps the searches and
        // offsets below uniform.
        string eol = code.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        code = code.ReplaceLineEndings("\n");

        // The order matters for a file without regions. Each region is inserted before the last
        // closing brace, so they land as initComponents, listeners, variables, and new handlers
        // then go above the variables region.
        code = ReplaceBlock(code, "initComponents", indent => Lines(indent,
            [
                "// <editor-fold defaultstate=\"collapsed\" desc=\"Generated Code\">//GEN-BEGIN:initComponents",
                "private void initComponents() {",
                .. InitComponents(form).Select(l => "    " + l),
                "}// </editor-fold>//GEN-END:initComponents"
            ]),
            className);
        int oldBegin = code.IndexOf("//GEN-BEGIN:listeners", StringComparison.Ordinal);
        int oldEnd = code.IndexOf("//GEN-END:listeners", StringComparison.Ordinal);
        string oldListeners = oldBegin >= 0 && oldEnd > oldBegin ? code[oldBegin..oldEnd] : "";
        List<string> listeners = Listeners(form).ToList();
        // A class that already implements a listener keeps an empty method for it once no handler is left.
        if (oldListeners.Contains("void commandAction(", StringComparison.Ordinal)
            && !form.Commands.Any(c => c.Handler is not null))
        {
            listeners.Add($"public void commandAction({Lcdui}Command command, {Lcdui}Displayable displayable) {{");
            listeners.Add("}");
        }

        if (oldListeners.Contains("void itemStateChanged(", StringComparison.Ordinal)
            && !form.Items.Any(i => i.Handler is not null))
        {
            listeners.Add($"public void itemStateChanged({Lcdui}Item item) {{");
            listeners.Add("}");
        }

        // A form that handles nothing still gets the empty fold markers, so the region is found
        // again next time.
        code = ReplaceBlock(code, "listeners", indent => Lines(indent,
            [
                "// <editor-fold defaultstate=\"collapsed\" desc=\"Generated Code\">//GEN-BEGIN:listeners",
                .. listeners,
                "// </editor-fold>//GEN-END:listeners"
            ]),
            className);
        code = ReplaceBlock(code, "variables",
            indent => Lines(indent, Variables(form).Prepend(
                "// Variables declaration - do not modify//GEN-BEGIN:variables").Append(
                "// End of variables declaration//GEN-END:variables")), className);

        if (form.Commands.Any(c => c.Handler is not null))
        {
            code = Implement(code, className, "CommandListener");
        }

        if (form.Items.Any(i => i.Handler is not null))
        {
            code = Implement(code, className, "ItemStateListener");
        }

        string[] handlers = form.Commands.Select(c => c.Handler)
            .Concat(form.Items.Select(i => i.Handler)).OfType<string>().Distinct().ToArray();
        foreach (string method in handlers)
        {
            code = AddHandler(code, method, className, out _);
        }

        return code.Replace("\n", eol);
    }

    /// <summary>
    /// Blank lines get no indent, so no trailing whitespace is written.
    /// </summary>
    private static string Lines(string indent, IEnumerable<string> lines) =>
        string.Concat(lines.Select(l => (l.Length == 0 ? "" : indent + l) + "\n"));

    /// <summary>
    /// Replaces the lines from a named <c>//GEN-BEGIN</c> comment through its <c>//GEN-END</c>
    /// comment with <paramref name="block"/>, handed the indentation of the begin line — or, with
    /// no such pair, inserts a fresh <paramref name="block"/> before the line of the class's
    /// closing brace, handed four spaces: NetBeans' one level of indentation.
    /// </summary>
    private static string ReplaceBlock(string code, string name, Func<string, string> block, string className)
    {
        int begin = code.IndexOf("//GEN-BEGIN:" + name, StringComparison.Ordinal);
        int end = code.IndexOf("//GEN-END:" + name, StringComparison.Ordinal);
        // Only a begin marker followed later by its end marker counts as a region. Otherwise a
        // fresh block is inserted.
        if (begin >= 0 && end > begin)
        {
            int lineStart = code.LastIndexOf('\n', begin) + 1;
            string prefix = code[lineStart..begin];
            // The indent is the whitespace at the start of the begin line. Anything else before
            // the marker on that line is replaced along with the region.
            string indent = prefix[..(prefix.Length - prefix.TrimStart().Length)];
            int lineEnd = code.IndexOf('\n', end);
            // When the end marker sits on a final line with no newline, the replacement runs to
            // the end of the text.
            lineEnd = lineEnd < 0 ? code.Length : lineEnd + 1;
            return code[..lineStart] + block(indent) + code[lineEnd..];
        }

        int close = ClassEnd(code, className);
        // The extra "\n" leaves a blank line above the inserted block.
        return code[..close] + "\n" + block("    ") + code[close..];
    }

    /// <summary>
    /// The start of the line holding the file's last closing brace — where a block is inserted
    /// into the class body.
    /// </summary>
    /// <exception cref="FormatException">The code has no class body to put a generated region into.</exception>
    private static int ClassEnd(string code, string className)
    {
        // This is the last brace in the file, whichever type it closes. className only names the
        // file in the error.
        int last = code.LastIndexOf('}');
        return last < 0 ? throw new FormatException($"{className}.java has no class body.") : code.LastIndexOf('\n', last) + 1;
    }

    private static string Implement(string code, string className, string listener)
    {
        Match declaration = ClassDeclaration(className).Match(code);
        // The check looks for the bare listener name as a whole word, so a header that already
        // names it, simple or qualified, is left unchanged.
        if (!declaration.Success
            || new Regex(@"\b" + listener + @"\b").IsMatch(declaration.Value))
        {
            return code;
        }

        string text = declaration.Value;
        int brace = text.LastIndexOf('{');
        string header = text[..brace].TrimEnd();
        // For example, "public class Main extends Form {" becomes "public class Main extends Form
        // implements javax.microedition.lcdui.CommandListener {". Whitespace before the brace
        // collapses to one space.
        string joined = header.Contains(" implements ", StringComparison.Ordinal)
            ? $"{header}, {Lcdui}{listener} " : $"{header} implements {Lcdui}{listener} ";
        return code[..declaration.Index] + joined + text[brace..] + code[(declaration.Index + declaration.Length)..];
    }

    /// <summary>
    /// Ensures the class has a handler method, and gives in <paramref name="bodyOffset"/> where its
    /// body starts — for new handlers this is where the cursor should land. NetBeans event handlers
    /// take no arguments, so the name is the whole signature.
    /// </summary>
    public static string AddHandler(string code, string method, string className, out int bodyOffset)
    {
        // Any void method with this name and no parameters counts, whatever its modifiers. The
        // body offset is the start of the line after the one holding "void".
        var existing = new Regex(@"void\s+" + Regex.Escape(method) + @"\s*\(\s*\)\s*\{");
        Match found = existing.Match(code);
        if (found.Success)
        {
            int bodyLine = code.IndexOf('\n', found.Index);
            bodyOffset = bodyLine < 0 ? code.Length : bodyLine + 1;
            return code;
        }

        // A new handler goes just above the line of the variables region, which keeps it outside
        // every generated region. Without that region it goes before the last closing brace.
        int variables = code.IndexOf("//GEN-BEGIN:variables", StringComparison.Ordinal);
        int close = variables >= 0
            ? code.LastIndexOf('\n', variables) + 1
            : ClassEnd(code, className);
        string fresh = $"    private void {method}() {{//GEN-FIRST:event_{method}\n"
            + $"        // TODO add your handling code here:\n"
            + $"    }}//GEN-LAST:event_{method}\n\n";
        bodyOffset = close + fresh.IndexOf("        //", StringComparison.Ordinal);
        return code[..close] + fresh + code[close..];
    }

    /// <summary>The class's declaration, up to and including its opening brace.</summary>
    private static Regex ClassDeclaration(string className) =>
        new(@"\bclass\s+" + Regex.Escape(className) + @"\b[^{]*\{");

    /// <summary>
    /// ASCII identifiers only, with no dots, so each member names a single constant of the owner
    /// type.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex IdentifierPattern();
}
