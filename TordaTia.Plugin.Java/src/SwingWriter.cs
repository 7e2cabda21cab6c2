using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Writes design edits into a NetBeans Swing form: the .form markup and the initComponents method of its
/// .java, kept in step by the component's name — a Swing component's name is its variable too.
/// </summary>
static class SwingWriter
{
    const string ComboBoxModel = "javax.swing.ComboBoxModel";
    const string AbsoluteDescription = "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout$AbsoluteConstraintsDescription";
    const string BorderDescription = "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout$BorderConstraintsDescription";

    /// <summary>Applies several edits to one form, in order.</summary>
    public static DesignTexts Apply(string className, string form, string code, IReadOnlyList<DesignEdit> edits)
    {
        foreach (var edit in edits)
        {
            // Markup that can't be parsed fails as a design edit, not as the reader's own exception.
            try { (form, code) = Apply(className, form, code, edit); }
            catch (MarkupSyntaxException failure)
            { throw new DesignEditException("The form can't be read: " + failure.Message); }
        }
        return new DesignTexts(form, code);
    }

    static (string form, string code) Apply(string className, string form, string code, DesignEdit edit) => edit switch
    {
        SetPropertyEdit set => SetProperty(className, form, code, set.ElementId, set.Property, set.Value),
        ResetPropertyEdit reset => ResetProperty(className, form, code, reset.ElementId, reset.Property),
        SetBoundsEdit bounds => SetBounds(className, form, code, bounds.ElementId, bounds.Bounds),
        SetSlotEdit slot => SetSlot(className, form, code, slot.ElementId, slot.Slot),
        ChangeIndexEdit index => ChangeIndex(className, form, code, index.ElementId, index.Index),
        // To front or to back is a move to either end of the container's listing.
        ChangeOrderEdit order => ChangeIndex(className, form, code, order.ElementId, order.ToFront ? 0 : int.MaxValue),
        AddElementEdit { ParentId: null } other => AddOther(className, form, code, other.Element),
        AddElementEdit add => Add(className, form, code, add.Element, add.ParentId!, add.Index),
        RemoveElementEdit remove => Remove(className, form, code, remove.ElementId),
        ChangeParentEdit move => ChangeParent(className, form, code, move),
        _ => throw new DesignEditException($"Swing can't make a {edit.GetType().Name} yet."),
    };

    static MarkupElement Find(SwingForm form, string id) =>
        form.Find(id) ?? throw new DesignEditException($"There's no {id} in the form.");

    /// <summary>
    /// A panel whose layout is GroupLayout — NetBeans' Free Design — can't be arranged here: the layout
    /// places its components itself. Say that, so the user is not left with a silently ignored move or drop.
    /// </summary>
    static void CheckFreeDesign(MarkupElement? container)
    {
        if (container is not null && SwingForm.LayoutOf(container) == "GroupLayout")
            throw new DesignEditException(
                "This panel uses NetBeans' Free Design (GroupLayout), which lays it out: its components can't " +
                "be moved, added or removed here. Set its layout to Null Layout in NetBeans to arrange it in " +
                "this designer.");
    }

    /// <summary>
    /// The whole text of an element's line, to move it: the line and its newline, but only when nothing
    /// else shares the line. An inline element keeps its exact span — the text around it stays put.
    /// </summary>
    static (int Start, int End) Chunk(string text, MarkupElement element)
    {
        int start = element.Start, lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        if (string.IsNullOrWhiteSpace(text[lineStart..start])) start = lineStart;

        int end = element.End, lineEnd = text.IndexOf('\n', end);
        if (lineEnd >= 0 && string.IsNullOrWhiteSpace(text[end..lineEnd])) end = lineEnd + 1;

        return (start, end);
    }

    /// <summary>Adds an element inside a container — after its last child, or, with <paramref name="before"/>, before that one.</summary>
    static string InsertInto(string text, MarkupElement container, string markup,
        MarkupElement? before = null)
    {
        string nl = JavaSource.Newline(text), indent = JavaSource.IndentAt(text, container.Start);
        string childIndent = container.Children.Count > 0
            ? JavaSource.IndentAt(text, container.Children[0].Start) : indent + "  ";
        string block = string.Join(nl, markup.Replace("\r\n", "\n").Split('\n')
            .Select(l => childIndent + l));

        if (container.SelfClosing)
            return text.Remove(container.CloseStart, container.StartTagEnd - container.CloseStart)
                .Insert(container.CloseStart, $">{nl}{block}{nl}{indent}</{container.Name}>");

        if (before is not null) return text.Insert(Chunk(text, before).Start, block + nl);

        // Otherwise after the last child: on its own line before the closing tag when that tag starts
        // its line, else before the closing tag on a new line.
        int line = text.LastIndexOf('\n', Math.Max(0, container.ContentEnd - 1)) + 1;
        if (string.IsNullOrWhiteSpace(text[line..container.ContentEnd])
            && line > container.StartTagEnd)
            return text.Insert(line, block + nl);

        return text.Insert(container.ContentEnd, nl + block + nl + indent);
    }

    /// <summary>
    /// The named section of an element's markup, creating it in NetBeans' section order if it doesn't
    /// exist: before the first section that comes after it. The form text is returned with whatever
    /// section had to be created already written into it.
    /// </summary>
    static (string Form, MarkupElement Section) Section(string className, string form, string id, string name)
    {
        var element = Find(new SwingForm(form, className), id);
        if (element.Children.FirstOrDefault(c => c.LocalName == name) is { } existing)
            return (form, existing);

        var order = new[] { "NonVisualComponents", "Properties", "SyntheticProperties",
            "Events", "AuxValues", "Constraints", "Layout", "SubComponents" };
        int rank = Array.IndexOf(order, name);
        var after = element.Children.FirstOrDefault(c => Array.IndexOf(order, c.LocalName) > rank);
        form = InsertInto(form, element, $"<{name}>\n</{name}>", after);
        return (form, Find(new SwingForm(form, className), id).Children.First(c => c.LocalName == name));
    }

    /// <summary>A property's markup in the form file, typed as NetBeans types it.</summary>
    static string PropertyMarkup(string name, DesignValue value, string? type) => value switch
    {
        DesignText text => $"<Property name=\"{name}\" type=\"{type ?? "java.lang.String"}\" value=\"{EncodeAttribute(text.Value)}\"/>",
        DesignBool boolean => $"<Property name=\"{name}\" type=\"boolean\" value=\"{(boolean.Value ? "true" : "false")}\"/>",
        DesignNumber number => $"<Property name=\"{name}\" type=\"{type ?? (number.Value == Math.Floor(number.Value) ? "int" : "double")}\" value=\"{Number(number.Value)}\"/>",
        DesignColor color => $"<Property name=\"{name}\" type=\"java.awt.Color\" editor=\"org.netbeans.beaninfo.editors.ColorEditor\">\n  <Color blue=\"{color.B:x}\" green=\"{color.G:x}\" red=\"{color.R:x}\" type=\"rgb\"/>\n</Property>",
        DesignFont font => $"<Property name=\"{name}\" type=\"java.awt.Font\" editor=\"org.netbeans.beaninfo.editors.FontEditor\">\n  <Font name=\"{EncodeAttribute(font.Family)}\" size=\"{Number(font.Size)}\" style=\"{Style(font)}\"/>\n</Property>",
        DesignSize size => $"<Property name=\"{name}\" type=\"java.awt.Dimension\" editor=\"org.netbeans.beaninfo.editors.DimensionEditor\">\n  <Dimension value=\"[{Number(size.Width)}, {Number(size.Height)}]\"/>\n</Property>",
        DesignEnum choice => $"<Property name=\"{name}\" type=\"{type ?? "int"}\" value=\"{EncodeAttribute(choice.Value)}\"/>",
        DesignReference reference when name == "buttonGroup" =>
            "<Property name=\"buttonGroup\" type=\"javax.swing.ButtonGroup\" editor=\"org.netbeans.modules.form.RADComponent$ButtonGroupPropertyEditor\">\n  <ComponentRef name=\"" + EncodeAttribute(reference.ElementId) + "\"/>\n</Property>",
        DesignTableModel table =>
            $"<Property name=\"{name}\" type=\"javax.swing.table.TableModel\" editor=\"org.netbeans.modules.form.editors2.TableModelEditor\">\n{TableMarkup(table)}\n</Property>",
        DesignItems items => ItemsProperty(name, items, type),
        _ => throw new DesignEditException($"{name}'s value can't be written in a form here."),
    };

    /// <summary>An item list's markup: a combo box's model, or by default a list's.</summary>
    static string ItemsProperty(string name, DesignItems items, string? type)
    {
        string model = type ?? "javax.swing.ListModel";
        return $"<Property name=\"{name}\" type=\"{model}\" editor=\"org.netbeans.modules.form.editors2.{(model == ComboBoxModel ? "ComboBoxModelEditor" : "ListModelEditor")}\">\n"
            + $"  <StringArray count=\"{items.Items.Count}\">\n"
            + string.Concat(items.Items.Select((item, i) => $"    <StringItem index=\"{i}\" value=\"{EncodeAttribute(item)}\"/>\n"))
            + "  </StringArray>\n</Property>";
    }

    static string TableMarkup(DesignTableModel table)
    {
        var builder = new StringBuilder(
            $"  <Table columnCount=\"{table.Columns.Count}\" rowCount=\"{table.Rows.Count}\">\n");
        for (int column = 0; column < table.Columns.Count; column++)
        {
            var meta = table.Columns[column];
            var cells = table.Rows.Select(r => column < r.Count ? r[column] : null).ToList();
            string open = $"    <Column editable=\"{(meta.Editable ? "true" : "false")}\""
                + $" title=\"{Markup.Encode(meta.Title, true)}\""
                + $" type=\"{Markup.Encode(meta.Type, true)}\"";
            if (cells.All(v => v is null)) builder.Append(open + "/>\n");
            else
            {
                builder.Append(open + ">\n");
                foreach (string? value in cells)
                    builder.Append($"      <Data value=\"{Markup.Encode(value ?? "null", true)}\"/>\n");
                builder.Append("    </Column>\n");
            }
        }
        return builder.Append("  </Table>").ToString();
    }

    /// <summary>
    /// A table's model, written the way NetBeans does: the Object[][] rows and the header, and — only
    /// when a column needs them — the column classes and the read-only columns in an anonymous subclass.
    /// </summary>
    static string TableJava(DesignTableModel table)
    {
        var rows = table.Rows.Select(r =>
            "        {" + string.Join(", ", table.Columns.Select((c, i) =>
                ToJavaLiteral(i < r.Count ? r[i] : null, c.Type))) + "}");
        var builder = new StringBuilder("new javax.swing.table.DefaultTableModel(\n    new Object [][] {\n");
        builder.Append(table.Rows.Count == 0 ? "\n" : string.Join(",\n", rows) + "\n");
        builder.Append("    },\n    new String [] {\n        ")
            .Append(string.Join(", ", table.Columns.Select(c => Java(new DesignText(c.Title), null)))).Append("\n    }\n)");
        bool classes = table.Columns.Any(c => c.Type != "java.lang.Object");
        bool editable = table.Columns.Any(c => !c.Editable);
        if (!classes && !editable) return builder.ToString();

        builder.Append(" {\n");
        if (classes)
            builder.Append("    Class[] types = new Class [] {\n        ")
                .Append(string.Join(", ", table.Columns.Select(c => c.Type + ".class")))
                .Append("\n    };\n");
        if (editable)
            builder.Append("    boolean[] canEdit = new boolean [] {\n        ")
                .Append(string.Join(", ", table.Columns.Select(c => c.Editable ? "true" : "false")))
                .Append("\n    };\n");
        if (classes)
            builder.Append("\n    public Class getColumnClass(int columnIndex) {\n        return types [columnIndex];\n    }\n");
        if (editable)
            builder.Append("\n    public boolean isCellEditable(int rowIndex, int columnIndex) {\n        return canEdit [columnIndex];\n    }\n");
        return builder.Append('}').ToString();
    }

    /// <summary>An item list as its element creation — a list model, or a combo box's items.</summary>
    static string ItemsJava(DesignItems items, string? type)
    {
        string list = string.Join(", ", items.Items.Select(i => Java(new DesignText(i), null)));
        return type == ComboBoxModel
            ? $"new javax.swing.DefaultComboBoxModel<>(new String[] {{ {list} }})"
            : "new javax.swing.AbstractListModel<String>() {\n" +
              $"    String[] strings = {{ {list} }};\n" +
              "    public int getSize() { return strings.length; }\n" +
              "    public String getElementAt(int i) { return strings[i]; }\n" +
              "}";
    }

    static int Style(DesignFont font) => (font.Bold ? 1 : 0) | (font.Italic ? 2 : 0);

    static string Number(double value) =>
        value == Math.Floor(value) ? ((long)value).ToString(CultureInfo.InvariantCulture)
            : value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes a property into an element's Properties section: in place of the one of that name, keeping
    /// its declared type, or as a new one.
    /// </summary>
    static string SetFormProperty(string className, string form, string id, string name, DesignValue value)
    {
        var (text, properties) = Section(className, form, id, "Properties");
        var existing = properties.Children.FirstOrDefault(
            p => p.LocalName == "Property" && p["name"] == name);
        string markup = PropertyMarkup(name, value, existing?["type"]);
        if (existing is not null)
        {
            var (start, end) = Chunk(text, existing);
            string indent = JavaSource.IndentAt(text, existing.Start), nl = JavaSource.Newline(text);
            return text.Remove(start, end - start).Insert(start,
                string.Join(nl, markup.Split('\n').Select(l => indent + l)) + nl);
        }
        return InsertInto(text, properties, markup);
    }

    static string RemoveElement(string form, MarkupElement element)
    {
        var (start, end) = Chunk(form, element);
        return form.Remove(start, end - start);
    }

    /// <summary>
    /// The statements of a class's initComponents: its body up to the matching close brace, split at the
    /// semicolons outside any parentheses or braces, read over the code with strings and comments blanked.
    /// </summary>
    static Init Read(string className, string code)
    {
        int open = JavaSource.MethodBody(code, className, "initComponents")
            ?? throw new DesignEditException($"There's no initComponents in {className}.");

        string code2 = JavaSource.Code(code);
        int depth = 0, close = open;
        for (int i = open; i < code2.Length; i++)
        {
            if (code2[i] is '(' or '{') depth++;
            else if (code2[i] is ')' or '}') { if (depth-- == 0) { close = i; break; } }
        }

        var statements = new List<Statement>();
        int begun = -1, nested = 0;
        // The form's ButtonGroup variables: an add on one of them groups a button rather than placing
        // a component.
        var buttonGroups = ButtonGroups(code);
        for (int i = open; i < close; i++)
        {
            char c = code2[i];
            if (begun < 0 && !char.IsWhiteSpace(c)) begun = i;
            if (c is '(' or '{') nested++;
            else if (c is ')' or '}') nested--;
            if (c == ';' && nested == 0 && begun >= 0)
            {
                var statement = Describe(code, code2, begun, i + 1);
                statements.Add(statement with
                {
                    ToGroup = statement.Method == "add" && statement.Target is { } target
                        && buttonGroups.Contains(target),
                });
                begun = -1;
            }
        }

        string indent = statements.Count > 0
            ? JavaSource.IndentAt(code, statements[0].Start) : JavaSource.IndentAt(code, open) + "    ";
        return new Init(code, statements, open, close, indent);
    }

    /// <summary>Each button group's variable, from its field declaration.</summary>
    static HashSet<string> ButtonGroups(string code) =>
        Regex.Matches(code, @"private\s+javax\.swing\.ButtonGroup\s+(\w+)\s*;")
            .Select(m => m.Groups[1].Value).ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// One statement, in both texts at once: <paramref name="code"/> gives the span as it reads in the
    /// source (its string literals intact), <paramref name="blank"/> the same span with strings and
    /// comments blanked, so the patterns below only ever see real tokens — a JTextArea("assigned(x)")
    /// is not mistaken for a method named assigned.
    /// </summary>
    static Statement Describe(string code, string blank, int start, int end)
    {
        string text = code[start..end];
        string t = blank[start..end];
        var created = Regex.Match(t, @"^(\w+)\s*=\s*new\b");
        var call = Regex.Match(t, @"^(?:(\w+)\.)?(\w+)\s*\(");
        var contentCall = Regex.Match(t, @"^(?:(\w+)\.)?getContentPane\(\)\.(\w+)\s*\(");
        var names = Regex.Matches(t, @"(?<![\w.])(\w+)(?=\s*[.,)=;])|(?<=\()(\w+)(?=\s*[,)])")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToHashSet(StringComparer.Ordinal);
        return new Statement(start, end, text,
            created.Success ? created.Groups[1].Value
                : contentCall.Success ? contentCall.Groups[1].Value
                : call.Success && call.Groups[1].Success ? call.Groups[1].Value
                : call.Success ? "" : null,
            contentCall.Success ? contentCall.Groups[2].Value : call.Success ? call.Groups[2].Value : null,
            created.Success ? created.Groups[1].Value : null,
            names);
    }

    /// <summary>The whole-line span of a statement, so it can be removed or replaced without leaving its indent.</summary>
    static (int Start, int End) Lines(string code, Statement statement)
    {
        int start = code.LastIndexOf('\n', Math.Max(0, statement.Start - 1)) + 1;
        int end = code.IndexOf('\n', statement.End);
        return (start, end < 0 ? code.Length : end + 1);
    }

    static string InsertBefore(string code, Statement anchor, string statement, string indent)
    {
        var (start, _) = Lines(code, anchor);
        return code.Insert(start, Block(code, statement, indent));
    }

    static string InsertAfter(string code, Statement anchor, string statement, string indent)
    {
        var (_, end) = Lines(code, anchor);
        return code.Insert(end, Block(code, statement, indent));
    }

    static string Block(string code, string statement, string indent)
    {
        string nl = JavaSource.Newline(code);
        return string.Concat(statement.Replace("\r\n", "\n").Split('\n')
            .Select(l => (l.Length == 0 ? "" : indent + l) + nl));
    }

    /// <summary>
    /// What a component is added on in code: a container's variable, or an internal frame's content
    /// pane; for the form itself its content pane, or nothing for a panel, which adds on itself.
    /// </summary>
    static string? Holder(SwingForm form, MarkupElement container)
    {
        if (container != form.Root)
            return SwingForm.SimpleType(container) == "JInternalFrame"
                ? container["name"] + ".getContentPane()" : container["name"];
        return form.RootType == "JPanel" ? null : "getContentPane()";
    }

    /// <summary>
    /// Whether a statement places <paramref name="id"/> in a container: an add, addTab, setViewportView
    /// or split-pane side call naming it, made on something other than itself, and not a button
    /// group's add.
    /// </summary>
    static bool IsAdd(Statement statement, string id)
    {
        if (statement.Target == id || !statement.Names.Contains(id) || statement.ToGroup) return false;
        return statement.Method is "add" or "addTab" or "setViewportView"
            or "setTopComponent" or "setLeftComponent" or "setRightComponent" or "setBottomComponent";
    }

    static string Call(string? target, string call) => target is null ? call : target + "." + call;

    static string Setter(string property) => "set" + char.ToUpperInvariant(property[0]) + property[1..];

    /// <summary>A design value as a Java expression, a setter's argument.</summary>
    static string Java(DesignValue value, string? type) => value switch
    {
        DesignText text => "\"" + text.Value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n")
            .Replace("\r", "\\r").Replace("\t", "\\t") + "\"",
        DesignBool boolean => boolean.Value ? "true" : "false",
        DesignNumber number => Number(number.Value) + (type == "float" ? "f" : ""),
        DesignColor color => $"new java.awt.Color({color.R}, {color.G}, {color.B})",
        DesignFont font => $"new java.awt.Font(\"{font.Family}\", {Style(font)}, {Number(font.Size)})",
        DesignSize size => $"new java.awt.Dimension({Number(size.Width)}, {Number(size.Height)})",
        DesignEnum choice => choice.Value,
        DesignTableModel table => TableJava(table),
        DesignItems items => ItemsJava(items, type),
        _ => throw new DesignEditException("That value can't be written in Java here."),
    };

    /// <summary>
    /// A table cell's value as a Java literal of its column's type: an Integer as 42, a Long as 42L, a
    /// Short as (short) 42, a Byte as (byte) 42; a Double always carries a fraction (42.0), a Float takes
    /// an f suffix. An Object or String cell is a string literal; a value of the wrong kind is refused.
    /// </summary>
    internal static string ToJavaLiteral(string? value, string? type)
    {
        if (value is null) return "null";
        string v = value.Trim();
        string? literal = type switch
        {
            "java.lang.Integer" when Scalar(v, s => int.Parse(s, CultureInfo.InvariantCulture)) => v,
            "java.lang.Long" when Scalar(v, s => long.Parse(s, CultureInfo.InvariantCulture)) => v + "L",
            "java.lang.Short" when Scalar(v, s => short.Parse(s, CultureInfo.InvariantCulture)) => "(short) " + v,
            "java.lang.Byte" when Scalar(v, s => sbyte.Parse(s, CultureInfo.InvariantCulture)) => "(byte) " + v,
            "java.lang.Double" when Scalar(v, s => double.Parse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture)) => v.Contains('.') || v.Contains('e')
                || v.Contains('E') ? v : v + ".0",
            "java.lang.Float" when Scalar(v, static s => float.Parse(s, NumberStyles.Float,
                CultureInfo.InvariantCulture)) => v + "f",
            "java.lang.Boolean" when v is "true" or "false" => v,
            "java.lang.Character" when value.Length == 1 => "'" + (value == "'" ? "\\'" : value == "\\" ? "\\\\" : value) + "'",
            "java.lang.Object" or "java.lang.String" => null,
            _ => throw new DesignEditException($"\"{value}\" isn't a {type!.Split('.')[^1]}.")
        };
        return literal ?? Java(new DesignText(value), null);
    }

    /// <summary>Whether <paramref name="v"/> is a scalar of this number type — by its own parse, so the check never lags the literals it accepts.</summary>
    static bool Scalar<T>(string v, Func<string, T> parse)
    {
        try { parse(v.Trim()); return true; }
        catch (Exception e) when (e is FormatException or OverflowException) { return false; }
    }

    static Statement? AddStatement(Init statements, string name) =>
        statements.Statements.FirstOrDefault(s => IsAdd(s, name));

    /// <summary>An element's property setters: its set calls, bar those that place, size or lay it out.</summary>
    static IEnumerable<Statement> PropertySetters(Init init, string? name) =>
        init.Statements.Where(s => s.Target == (name ?? "")
            && s.Method is { } method && method.StartsWith("set", StringComparison.Ordinal)
            && method is not ("setBounds" or "setLayout" or "setSize" or "setLocationRelativeTo"));

    /// <summary>Sets an element's property in the form markup and as its setter call in initComponents.</summary>
    static (string Form, string Code) SetProperty(string className, string form, string code,
        string id, string property, DesignValue value)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);

        // A tab's title is the tabbed pane's constraint and addTab argument, and a button's group is
        // the group's add(button): neither is a setter.
        if (property == "tabTitle" && IsTab(element))
            return SetTabTitle(className, form, code, element,
                value is DesignText text ? text.Value : throw new DesignEditException("A tab's title is text."));
        if (property == "buttonGroup")
            return SetButtonGroup(className, form, code, id, value is DesignReference reference
                ? reference.ElementId : throw new DesignEditException("A button's group is a ButtonGroup's name."));

        string? type = element.Children.FirstOrDefault(c => c.LocalName == "Properties")
            ?.Children.FirstOrDefault(p => p["name"] == property)?["type"];

        form = SetFormProperty(className, form, id, property, value);

        var statements = Read(className, code);
        string? name = model.IsRoot(id) ? null : id;
        string setter = Setter(property);
        string method = Java(value, type);

        // The property already has a call: only its arguments change.
        var existing = statements.Statements.FirstOrDefault(s => s.Target == (name ?? "") && s.Method == setter);
        if (existing is not null)
        {
            int paren = existing.Text.IndexOf('('), close = existing.Text.LastIndexOf(')');
            string arg = method.Replace("\n", JavaSource.Newline(code) + JavaSource.IndentAt(code, existing.Start));
            return (form, code.Remove(existing.Start + paren + 1, close - paren - 1).Insert(existing.Start + paren + 1, arg));
        }

        string statement = Call(name, setter + "(" + method + ");");

        // After the element's last property setter; else before its first statement other than its
        // creation, or for the form itself after the last creation; else at the end.
        var last = PropertySetters(statements, name).LastOrDefault()
            ?? (name is not null
                ? statements.Statements.FirstOrDefault(s => s.Target == name && s.Created is null)
                : statements.Statements.LastOrDefault(s => s.Created is not null));
        return (form, last is null
            ? InsertAtEnd(statements, statement)
            : name is not null && last.Target == name && last.Created is null
                && !PropertySetters(statements, name).Any()
                ? InsertBefore(code, last, statement, statements.Indent)
                : InsertAfter(code, last, statement, statements.Indent));
    }

    /// <summary>
    /// Puts a button in one of the form's ButtonGroups, or in none when the group is empty: the
    /// buttonGroup property in the markup, and the group's add(button) in the code.
    /// </summary>
    static (string Form, string Code) SetButtonGroup(string className, string form, string code, string id, string group)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);
        if (group.Length > 0 && !IsButtonGroup(model, group))
            throw new DesignEditException($"There's no button group called {group} in the form: add a ButtonGroup from the Toolbox first.");

        if (element.Children.FirstOrDefault(c => c.LocalName == "Properties")
            is { } properties && properties.Children.FirstOrDefault(p => p["name"] == "buttonGroup")
            is { } existing) form = RemoveElement(form, existing);

        // Out of every group's add it is in, then into the new one.
        foreach (var add in Read(className, code).Statements.Where(s => s.ToGroup && s.Names.Contains(id)).Reverse())
        {
            var (start, end) = Lines(code, add);
            code = code.Remove(start, end - start);
        }
        if (group.Length == 0) return (form, code);

        form = SetFormProperty(className, form, id, "buttonGroup", new DesignReference(group));
        return (form, InsertGroupAdd(Read(className, code), group, id));
    }

    static bool IsButtonGroup(SwingForm model, string name) =>
        model.NonVisual.Any(c => c["name"] == name && SwingForm.SimpleType(c) == "ButtonGroup");

    /// <summary>Inserts the group's add(button) before the button's first statement after its creation, else before its placement.</summary>
    static string InsertGroupAdd(Init init, string group, string id)
    {
        string statement = $"{group}.add({id});";
        if ((init.Statements.FirstOrDefault(s => s.Target == id && s.Created is null)
            ?? init.Statements.FirstOrDefault(s => IsAdd(s, id))) is { } anchor)
            return InsertBefore(init.Code, anchor, statement, init.Indent);
        return InsertAtEnd(init, statement);
    }

    /// <summary>An element without a place in the layout: a ButtonGroup, in NetBeans' Other Components.</summary>
    static (string Form, string Code) AddOther(string className, string form, string code, DesignElement element)
    {
        if (new SwingForm(form, className).Find(element.Id) is not null)
            throw new DesignEditException("There's already a " + element.Id + " in the form.");

        // Only a ButtonGroup goes here.
        string[] parts = element.Type.Split('.');
        if (parts[^1] != "ButtonGroup") throw new DesignEditException(
            "Swing components without a place go in NetBeans' Other Components: only a ButtonGroup goes there here.");

        // Declared in the form's own NonVisualComponents, and created ahead of the first creation in
        // initComponents, or at its start.
        const string java = "javax.swing.ButtonGroup";
        var (text, nonVisual) = Section(className, form, className, "NonVisualComponents");
        form = InsertInto(text, nonVisual,
            $"<Component class=\"{java}\" name=\"{element.Id}\">\n</Component>");

        var statements = Read(className, code);
        string create = element.Id + " = new javax.swing.ButtonGroup();";
        code = statements.Statements.FirstOrDefault(s => s.Created is not null)
            is { } anchor ? InsertBefore(code, anchor, create, statements.Indent)
            : code.Insert(statements.Statements.Count > 0
                ? Lines(statements.Code, statements.Statements[0]).Start : statements.BodyClose,
                Block(statements.Code, create + "\n", statements.Indent));
        return (form, AddVariable(code, java, element.Id));
    }

    static bool IsTab(MarkupElement element) => SwingForm.ContainerOf(element) is { } container
        && SwingForm.SimpleType(container) == "JTabbedPane";

    /// <summary>
    /// Changes a tab's title in the form markup — the tab's constraint and its tabTitle property — and
    /// in the java — the title literal of the tabbed pane's addTab call for the tab's component.
    /// </summary>
    static (string Form, string Code) SetTabTitle(string className, string form, string code, MarkupElement element, string title)
    {
        if (SwingForm.Constraint(element, "JTabbedPaneConstraints") is { } constraint)
            // Back to front, so each replacement leaves the next one's offsets alone.
            foreach (var occurrence in new[] { constraint.Attribute("tabName"),
                constraint.Children.FirstOrDefault(p => p["name"] == "tabTitle")?.Attribute("value") }
                .OfType<MarkupAttribute>().OrderByDescending(a => a.ValueStart))
                form = form.Remove(occurrence.ValueStart, occurrence.ValueEnd - occurrence.ValueStart)
                    .Insert(occurrence.ValueStart, Markup.Encode(title, true));

        var init = Read(className, code);
        if (init.Statements.FirstOrDefault(s => IsAdd(s, element["name"]) && s.Method == "addTab") is { } call)
        {
            string argument = Java(new DesignText(title), null);
            string rewritten = Regex.Replace(call.Text,
                @"addTab\(\s*""(?:[^""\\]|\\.)*""", _ => "addTab(" + argument,
                RegexOptions.None, TimeSpan.FromSeconds(1));
            code = code.Remove(call.Start, call.End - call.Start).Insert(call.Start, rewritten);
        }
        return (form, code);
    }

    static string InsertAtEnd(Init init, string statement)
    {
        int line = init.Code.LastIndexOf('\n', Math.Max(0, init.BodyClose - 1)) + 1;
        return init.Code.Insert(line, Block(init.Code, statement, init.Indent));
    }

    /// <summary>
    /// Reverts a property: a tab's title goes back to empty, a button leaves its group, and anything
    /// else loses its markup and its setter calls.
    /// </summary>
    static (string Form, string Code) ResetProperty(string className, string form, string code,
        string id, string property)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);
        if (property == "tabTitle" && IsTab(element))
            return SetTabTitle(className, form, code, element, "");
        if (property == "buttonGroup")
            return SetButtonGroup(className, form, code, id, "");

        if (element.Children.FirstOrDefault(c => c.LocalName == "Properties")
            ?.Children.FirstOrDefault(p => p["name"] == property) is { } existing)
            form = RemoveElement(form, existing);

        var statements = Read(className, code);
        string name = model.IsRoot(id) ? "" : id;
        foreach (var setter in statements.Statements.Where(s => s.Target == name && s.Method == Setter(property)).Reverse())
        {
            var (start, end) = Lines(code, setter);
            code = code.Remove(start, end - start);
        }
        return (form, code);
    }

    static (string Form, string Code) SetBounds(string className, string form, string code, string id, DesignRect bounds)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);
        int width = (int)Math.Round(bounds.Width), height = (int)Math.Round(bounds.Height);

        // The form itself: its size is the formSize synthetic property. A window's also is its
        // setSize call, and both count the window's borders.
        if (model.IsRoot(id))
        {
            bool window = model.RootType != "JPanel";
            var (visibleWidth, visibleHeight) = window ? (width + 16, height + 39) : (width, height);
            form = SetSynthetic(className, form, "formSizePolicy", "int", "2");
            form = SetSynthetic(className, form, "formSize", "java.awt.Dimension",
                SwingForm.SerializeDimension(visibleWidth, visibleHeight));
            if (!window) return (form, code);
            var init = Read(className, code);
            string size = $"setSize(new java.awt.Dimension({visibleWidth}, {visibleHeight}));";
            if (init.Statements.FirstOrDefault(s => s.Target == "" && s.Method is "setSize" or "pack") is { } sized)
                return (form, code.Remove(sized.Start, sized.End - sized.Start).Insert(sized.Start, size));
            return (form, InsertAtEnd(init, size));
        }

        // Only an absolute layout keeps positions; in any other the bounds are a size for its slot.
        var container = SwingForm.ContainerOf(element);
        CheckFreeDesign(container);
        bool absolute = container is not null
            && SwingForm.LayoutOf(container) == "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout";
        if (!absolute) return SetSlot(className, form, code, id, new DesignSlot
        {
            Width = width,
            Height = height,
        });

        int x = (int)Math.Round(bounds.X), y = (int)Math.Round(bounds.Y);
        // The constraint in the markup, and the setBounds call in the code.
        if (SwingForm.Constraint(element, "AbsoluteConstraints") is { } constraint)
            form = form.Remove(constraint.Start, constraint.End - constraint.Start)
                .Insert(constraint.Start,
                    $"<AbsoluteConstraints x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\"/>");
        var statements = Read(className, code);
        string call = $"{id}.setBounds({x}, {y}, {width}, {height});";
        if (statements.Statements.FirstOrDefault(s => s.Target == id && s.Method == "setBounds") is { } existing)
            return (form, code.Remove(existing.Start, existing.End - existing.Start).Insert(existing.Start, call));

        // Without a setBounds of its own, the call goes after the component's add.
        if (AddStatement(statements, id) is { } added)
            return (form, InsertAfter(code, added, call, statements.Indent));
        return (form, InsertAtEnd(statements, call));
    }

    /// <summary>A synthetic property of the form itself: replaced in place, or added to its SyntheticProperties.</summary>
    static string SetSynthetic(string className, string form, string name, string type, string value)
    {
        var (text, properties) = Section(className, form, className, "SyntheticProperties");
        string markup = $"<SyntheticProperty name=\"{name}\" type=\"{type}\" value=\"{value}\"/>";
        if (properties.Children.FirstOrDefault(p => p["name"] == name) is { } existing)
            return text.Remove(existing.Start, existing.End - existing.Start).Insert(existing.Start, markup);
        return InsertInto(text, properties, markup);
    }

    /// <summary>
    /// Where a component sits in its container's layout: in a border layout its region, and in a flow
    /// or box layout — or none — its size, as its preferred size.
    /// </summary>
    static (string Form, string Code) SetSlot(string className, string form, string code, string id, DesignSlot slot)
    {
        var element = Find(new SwingForm(form, className), id);
        var container = SwingForm.ContainerOf(element);
        CheckFreeDesign(container);
        switch (container is null ? null : SwingForm.LayoutOf(container))
        {
            case "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout":
                string region = slot.Dock switch
                {
                    DesignDock.Top => "North",
                    DesignDock.Right => "East",
                    DesignDock.Bottom => "South",
                    _ => "West",
                };
                if (SwingForm.Constraint(element, "BorderConstraints") is { } border
                    && border["direction"] != "Center")
                {
                    var direction = border.Attribute("direction")!;
                    form = form.Remove(direction.ValueStart, direction.ValueEnd - direction.ValueStart)
                        .Insert(direction.ValueStart, region);
                    // The region in the java's add call (jPanel1.add(area, java.awt.BorderLayout.CENTER)).
                    if (AddStatement(Read(className, code), id) is { } placed)
                    {
                        string call = Regex.Replace(placed.Text, @"java\.awt\.BorderLayout\.\w+",
                            "java.awt.BorderLayout." + region.ToUpperInvariant());
                        code = code.Remove(placed.Start, placed.End - placed.Start).Insert(placed.Start, call);
                    }
                }
                return (form, code);
            case "org.netbeans.modules.form.compat2.layouts.DesignFlowLayout":
            case "org.netbeans.modules.form.compat2.layouts.DesignBoxLayout":
            case null:
                if (slot.Width is { } width && slot.Height is { } height)
                    return SetProperty(className, form, code, id, "preferredSize",
                        new DesignSize(width, height));
                return (form, code);
            default:
                return (form, code);
        }
    }

    /// <summary>Reorders a component in its container's markup listing and moves the java statements that place it.</summary>
    static (string Form, string Code) ChangeIndex(string className, string form, string code, string id, int index)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);
        var container = SwingForm.ContainerOf(element) ?? throw new DesignEditException("The form can't move.");

        CheckFreeDesign(container);
        var siblings = SwingForm.Components(container).ToList();
        index = Math.Clamp(index, 0, siblings.Count - 1);
        if (siblings.IndexOf(element) == index) return (form, code);

        // The markup element moves as one chunk, before the sibling now at its index, or last.
        var others = siblings.Where(s => s != element).ToList();
        string chunk = Unindented(form, element);
        var (start, end) = Chunk(form, element);
        form = form.Remove(start, end - start);
        string holder = ContainerId(model, container);
        var subComponents = Find(new SwingForm(form, className), holder).Children.First(c => c.LocalName == "SubComponents");
        form = InsertInto(form, subComponents, chunk,
            index < others.Count ? new SwingForm(form, className).Find(others[index]["name"]) : null);

        // Its add and setBounds move the same way in the code.
        var init = Read(className, code);
        var add = AddStatement(init, id);
        if (add is null) return (form, code);

        var bounds = init.Statements.FirstOrDefault(s => s.Target == id && s.Method == "setBounds");
        var statements = new[] { add, bounds }.OfType<Statement>().ToList();
        string text = string.Concat(statements.Select(s => code[Lines(code, s).Start..Lines(code, s).End]));
        foreach (var statement in statements.OrderByDescending(s => s.Start))
            code = code.Remove(Lines(code, statement).Start, Lines(code, statement).End - Lines(code, statement).Start);

        var fresh = Read(className, code);
        if (index < others.Count
            && AddStatement(fresh, others[index]["name"]) is { } before)
            return (form, code.Insert(Lines(code, before).Start, text));

        // Last: after the last sibling's setBounds, or else its add.
        string last = others[^1]["name"];
        var anchor = fresh.Statements.FirstOrDefault(s => s.Target == last && s.Method == "setBounds")
            ?? AddStatement(fresh, last);
        return (form, anchor is null ? code : code.Insert(Lines(code, anchor).End, text));
    }

    /// <summary>The id a container is found by: its name, or the class name for the form itself.</summary>
    static string ContainerId(SwingForm form, MarkupElement container) =>
        container != form.Root ? container["name"] : form.ClassName;

    /// <summary>An element's markup with the indentation of its first line taken off its other lines, so it can be placed at another position's own.</summary>
    static string Unindented(string text, MarkupElement element)
    {
        string indent = JavaSource.IndentAt(text, element.Start);
        return string.Join('\n', text[element.Start..element.End].Replace("\r\n", "\n").Split('\n')
            .Select((l, i) => i > 0 && l.StartsWith(indent, StringComparison.Ordinal) ? l[indent.Length..] : l));
    }

    /// <summary>A component's Constraints markup in an absolute or border layout, or null for a layout without constraints.</summary>
    static string? ConstraintMarkup(string layout, DesignRect bounds, string direction) => layout switch
    {
        "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout" =>
            $"<Constraints>\n  <Constraint layoutClass=\"{layout}\" value=\"{AbsoluteDescription}\">\n" +
            $"    <AbsoluteConstraints x=\"{Number(Math.Round(bounds.X))}\" y=\"{Number(Math.Round(bounds.Y))}\" width=\"{Number(Math.Round(bounds.Width))}\" height=\"{Number(Math.Round(bounds.Height))}\"/>\n" +
            "  </Constraint>\n</Constraints>",
        "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout" =>
            $"<Constraints>\n  <Constraint layoutClass=\"{layout}\" value=\"{BorderDescription}\">\n" +
            $"    <BorderConstraints direction=\"{direction}\"/>\n  </Constraint>\n</Constraints>",
        _ => null,
    };

    /// <summary>The first free region of a border layout, Center first.</summary>
    static string FreeRegion(MarkupElement container, string id)
    {
        var taken = SwingForm.Components(container).Where(c => c["name"] != id)
            .Select(c => SwingForm.Constraint(c, "BorderConstraints")?["direction"] ?? "Center").ToHashSet(StringComparer.Ordinal);
        return new[] { "Center", "North", "South", "West", "East" }.FirstOrDefault(r => !taken.Contains(r))
            ?? throw new DesignEditException("The border layout's regions are all taken.");
    }

    /// <summary>Where an added element lands inside its container: the constraint markup it gets and the statements adding it.</summary>
    static (string? Constraint, List<string> Statements) Placement(SwingForm model, MarkupElement container,
        string id, DesignRect bounds, DesignElement? element)
    {
        string? holder = Holder(model, container);
        var placed = SwingForm.Components(container).Where(c => c["name"] != id).ToList();

        switch (SwingForm.SimpleType(container))
        {
            case "JTabbedPane":
                // A new tab: its own title, or the next tabN.
                string title = element?["tabTitle"] is DesignText text ? text.Value : "tab" + (placed.Count + 1);
                string tab = SupportConstraint(
                    "org.netbeans.modules.form.compat2.layouts.support.JTabbedPaneSupportLayout", "JTabbedPaneConstraintsDescription",
                    $"<JTabbedPaneConstraints tabName=\"{Markup.Encode(title, true)}\">\n"
                    + $"  <Property name=\"tabTitle\" type=\"java.lang.String\" value=\"{Markup.Encode(title, true)}\"/>\n</JTabbedPaneConstraints>");
                return (tab, [Call(holder, $"addTab({Java(new DesignText(title), null)}, {id});")]);
            case "JSplitPane":
                string[] places = SwingForm.SplitsVertically(container)
                    ? ["top", "bottom"] : ["left", "right"];
                var taken = placed.Select(c => SwingForm.Constraint(c, "JSplitPaneConstraints")?["position"]).ToHashSet(StringComparer.Ordinal);
                // A slot past the first cell asks for the second side first.
                var slot = element?.Slot;
                bool second = slot is not null && (slot.Column > 0 || slot.Row > 0);
                string side = (second ? Enumerable.Reverse(places) : places).FirstOrDefault(s => !taken.Contains(s))
                    ?? throw new DesignEditException("Both sides of the split pane are taken.");
                string split = SupportConstraint(
                    "org.netbeans.modules.form.compat2.layouts.support.JSplitPaneSupportLayout", "JSplitPaneConstraintsDescription",
                    $"<JSplitPaneConstraints position=\"{side}\"/>");
                return (split, [Call(holder,
                    $"set{char.ToUpperInvariant(side[0])}{side[1..]}Component({id});")]);
            case "JScrollPane":
                if (placed.Count > 0) throw new DesignEditException("A scroll pane shows one component, and this one has one.");
                return (null, [Call(holder, "setViewportView(" + id + ");")]);
        }

        string layout = SwingForm.LayoutOf(container);
        bool border = layout == "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout";
        string region = border ? FreeRegion(container, id) : "Center";
        // An absolute layout also takes the component's bounds in code.
        var statements = new List<string>
        {
            border
                ? Call(holder, $"add({id}, java.awt.BorderLayout.{region.ToUpperInvariant()});")
                : Call(holder, "add(" + id + ");"),
        };
        if (layout == "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout")
            statements.Add($"{id}.setBounds({Number(Math.Round(bounds.X))}, {Number(Math.Round(bounds.Y))}, "
                + $"{Number(Math.Round(bounds.Width))}, {Number(Math.Round(bounds.Height))});");
        return (ConstraintMarkup(layout, bounds, region), statements);
    }

    /// <summary>A support layout's constraint, inside its Constraints element.</summary>
    static string SupportConstraint(string layout, string description, string constraint)
        => $"<Constraints>\n  <Constraint layoutClass=\"{layout}\" value=\"{layout}${description}\">\n"
            + string.Join('\n', constraint.Split('\n').Select(l => "    " + l))
            + "\n  </Constraint>\n</Constraints>";

    /// <summary>
    /// A new container's layout markup, and the statement that sets its layout in code — none for the
    /// containers with a support layout of their own.
    /// </summary>
    static (string Layout, string? Statement) ContainerLayout(string type, string id) => type switch
    {
        "JTabbedPane" => ("<Layout class=\"org.netbeans.modules.form.compat2.layouts.support.JTabbedPaneSupportLayout\"/>", null),
        "JSplitPane" => ("<Layout class=\"org.netbeans.modules.form.compat2.layouts.support.JSplitPaneSupportLayout\"/>", null),
        "JScrollPane" => ("<Layout class=\"org.netbeans.modules.form.compat2.layouts.support.JScrollPaneSupportLayout\"/>", null),
        "JToolBar" => ("<Layout class=\"org.netbeans.modules.form.compat2.layouts.DesignBoxLayout\"/>", null),
        _ => ("<Layout class=\"org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout\">\n"
            + "  <Property name=\"useNullLayout\" type=\"boolean\" value=\"true\"/>\n</Layout>",
            // An internal frame lays out its content pane.
            type == "JInternalFrame" ? id + ".getContentPane().setLayout(null);"
                : id + ".setLayout(null);"),
    };

    static (string Form, string Code) Add(string className, string form, string code, DesignElement element,
        string parentId, int? index)
    {
        var model = new SwingForm(form, className);
        var parent = Find(model, parentId);
        CheckFreeDesign(parent);
        if (model.Find(element.Id) is not null) throw new DesignEditException("There's already a " + element.Id + " in the form.");

        string java = element.Type.Contains('.') ? element.Type : "javax.swing." + element.Type;
        // A container gets a layout of its own, in its markup and in code.
        bool container = SwingForm.ContainerTypes.Contains(java.Split('.')[^1]);
        var (constraint, statements) = Placement(model, parent, element.Id, element.Bounds, element);

        string type = java.Split('.')[^1];
        var sample = SampleModel(type, element.Id);
        // A sample model stands in for a model property the element brings.
        var properties = element.Properties
            .Where(p => p.Key is not "tabTitle" and not "buttonGroup"
                && !(p.Key == "model" && sample is not null))
            .ToList();
        var init = properties.Select(p => PropertyMarkup(p.Key, p.Value, null)).ToList();
        if (sample is not null) init.Insert(0, sample.Value.Item1);
        // A group the form has comes first, in the markup and in the code.
        string? group = element["buttonGroup"] is DesignReference reference
            && reference.ElementId is { Length: > 0 } groupId && IsButtonGroup(model, groupId) ? groupId : null;
        if (group is not null)
            init.Insert(0, PropertyMarkup("buttonGroup", new DesignReference(group), null));
        var sections = new List<string>();
        if (init.Count > 0)
            sections.Add("<Properties>\n" + string.Join('\n', init.Select(p =>
                string.Join('\n', p.Split('\n').Select(l => "  " + l)))) + "\n</Properties>");
        if (sample?.Item3 is { } typeParameters)
            sections.Add($"<AuxValues>\n  <AuxValue name=\"JavaCodeGenerator_TypeParameters\" type=\"java.lang.String\" value=\"{Markup.Encode(typeParameters, true)}\"/>\n</AuxValues>");
        if (constraint is not null) sections.Add(constraint);
        var containerLayout = container ? ContainerLayout(type, element.Id) : default;
        if (container) sections.Add(containerLayout.Layout);

        string tag = container ? "Container" : "Component";
        string created = $"<{tag} class=\"{java}\" name=\"{element.Id}\">\n"
            + string.Join('\n', sections.Select(p => string.Join('\n', p.Split('\n').Select(l => "  " + l)))) + $"\n</{tag}>";
        var (text, subComponents) = Section(className, form, parentId, "SubComponents");
        var siblings = SwingForm.Components(Find(new SwingForm(text, className), parentId)).ToList();
        form = InsertInto(text, subComponents, created,
            index is { } at && at < siblings.Count ? siblings[at] : null);

        // The creation goes after the last creation in initComponents, or else at its start.
        var parsed = Read(className, code);
        string create = element.Id + " = new " + java + (sample?.Item3 is null ? "" : "<>") + "();";
        code = parsed.Statements.LastOrDefault(s => s.Created is not null) is { } lastCreated
            ? InsertAfter(code, lastCreated, create, parsed.Indent)
            : parsed.Code.Insert(parsed.Statements.Count > 0
                ? Lines(parsed.Code, parsed.Statements[0]).Start : parsed.BodyClose,
                Block(parsed.Code, create + "\n", parsed.Indent));

        // Then its layout, its group, its model and its setters, and last its placement.
        parsed = Read(className, code);
        var block = new List<string>();
        if (containerLayout.Statement is not null)
            block.Add(containerLayout.Statement);
        if (group is not null)
            block.Add($"{group}.add({element.Id});");
        if (sample is not null)
            block.Add(sample.Value.Item2);
        block.AddRange(properties.Select(p => $"{element.Id}.{Setter(p.Key)}({Java(p.Value, null)});"));
        block.AddRange(statements);
        code = InsertComponentBlock(parsed, model, parent, string.Join('\n', block));
        code = AddVariable(code, java + sample?.Item3, element.Id);

        if (container)
            foreach (var child in element.Children)
                (form, code) = Add(className, form, code, child, element.Id, null);
        return (form, code);
    }

    /// <summary>
    /// The model NetBeans gives a new table, combo box or list: its markup, its setModel call, and the
    /// type parameters its declaration takes.
    /// </summary>
    static (string Item1, string Item2, string? Item3)? SampleModel(string type, string id)
    {
        switch (type)
        {
            case "JTable":
                var titles = Enumerable.Range(1, 4).Select(i => $"Title {i}").ToList();
                string columns = string.Join('\n', titles.Select(t =>
                    "    <Column editable=\"true\" title=\"" + t + "\" type=\"java.lang.Object\"/>"));
                return ("<Property name=\"model\" type=\"javax.swing.table.TableModel\" editor=\"org.netbeans.modules.form.editors2.TableModelEditor\">\n"
                        + "  <Table columnCount=\"4\" rowCount=\"4\">\n" + columns + "\n  </Table>\n</Property>",
                    id + ".setModel(new javax.swing.table.DefaultTableModel(\n    new Object [][] {\n"
                        + string.Join(",\n", Enumerable.Repeat("        {null, null, null, null}", 4))
                        + "\n    },\n    new String [] {\n        "
                        + string.Join(", ", titles.Select(t => "\"" + t + "\""))
                        + "\n    }\n));",
                    null);
            case "JComboBox":
                var items = Enumerable.Range(1, 4).Select(i => $"Item {i}").ToList();
                return ("<Property name=\"model\" type=\"javax.swing.ComboBoxModel\" editor=\"org.netbeans.modules.form.editors2.ComboBoxModelEditor\">\n"
                        + "  <StringArray count=\"4\">\n"
                        + string.Join('\n', items.Select((item, i) => $"    <StringItem index=\"{i}\" value=\"{item}\"/>"))
                        + "\n  </StringArray>\n</Property>",
                    id + ".setModel(" + ItemsJava(new DesignItems(items), ComboBoxModel) + ");",
                    "<String>");
            case "JList":
                var entries = Enumerable.Range(1, 5).Select(i => $"Item {i}").ToList();
                return ("<Property name=\"model\" type=\"javax.swing.ListModel\" editor=\"org.netbeans.modules.form.editors2.ListModelEditor\">\n"
                        + "  <StringArray count=\"5\">\n"
                        + string.Join('\n', entries.Select((item, i) => $"    <StringItem index=\"{i}\" value=\"{item}\"/>"))
                        + "\n  </StringArray>\n</Property>",
                    id + ".setModel(new javax.swing.AbstractListModel<String>() {\n" +
                        "    String[] strings = { " + string.Join(", ", entries.Select(i => "\"" + i + "\"")) + " };\n" +
                        "    public int getSize() { return strings.length; }\n" +
                        "    public String getElementAt(int i) { return strings[i]; }\n});",
                    "<String>");
            default:
                return null;
        }
    }

    /// <summary>
    /// Inserts a component's statements in initComponents: before the statement that places its
    /// container, or, in the form itself, before the window's packing, sizing or positioning; at the
    /// end otherwise.
    /// </summary>
    static string InsertComponentBlock(Init init, SwingForm form, MarkupElement container, string block)
    {
        var anchor = container != form.Root
            ? init.Statements.FirstOrDefault(s => IsAdd(s, container["name"]))
            : init.Statements.FirstOrDefault(s => s.Target == ""
                && s.Method is "pack" or "setSize" or "setLocationRelativeTo" or "setBounds");
        if (anchor is null) return InsertAtEnd(init, "\n" + block);
        return init.Code.Insert(Lines(init.Code, anchor).Start, Block(init.Code, block + "\n", init.Indent));
    }

    /// <summary>
    /// Adds a variable declaration inside NetBeans' variable-declarations section, ordered by name
    /// like NetBeans orders them — NetBeans regenerates these lines in that order on any change, and an
    /// unsorted block would drift the moment the form is saved.
    /// </summary>
    static string AddVariable(string code, string type, string name)
    {
        int start = code.IndexOf("//GEN-BEGIN:variables", StringComparison.Ordinal);
        int end = code.IndexOf("//GEN-END:variables", StringComparison.Ordinal);
        if (start < 0 || end < 0)
            throw new DesignEditException("The class has no NetBeans variables declaration (//GEN-BEGIN:variables).");

        // Each declaration on its own line; a new one takes the first one's indentation.
        string nl = JavaSource.Newline(code);
        var declared = Regex.Matches(code[start..end], @"^[ \t]*private\s+[\w.<>]+\s+(\w+)\s*;[ \t]*\r?$", RegexOptions.Multiline);
        string pad = declared.Count > 0 ? JavaSource.IndentAt(code, start + declared[0].Index) : JavaSource.IndentAt(code, start);
        string declaration = $"{pad}private {type} {name};{nl}";
        var before = declared.FirstOrDefault(d => string.CompareOrdinal(d.Groups[1].Value, name) > 0);
        if (before is not null) return code.Insert(start + before.Index, declaration);

        int lineStart = code.LastIndexOf('\n', end) + 1;
        return code.Insert(lineStart, declaration);
    }

    static (string Form, string Code) Remove(string className, string form, string code, string id)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);

        if (model.IsRoot(id)) throw new DesignEditException("The form itself can't be deleted.");
        CheckFreeDesign(SwingForm.ContainerOf(element));

        // Every named component in its subtree goes with it, in the markup and in the code.
        var names = Markup.Walk(element).Where(e => e["name"] is not null
            && e.LocalName is "Component" or "Container" or "Menu")
            .Select(e => e["name"]!).ToHashSet(StringComparer.Ordinal);
        form = RemoveElement(form, element);

        // And so does any property that refers to one of them, such as a button's group.
        foreach (var containing in Markup.Walk(new SwingForm(form, className).Root)
            .Where(p => p.LocalName == "Property"
                && (p.Children.FirstOrDefault(c => c.LocalName == "ComponentRef")?["name"]
                is { } target && names.Contains(target)))
            .OrderByDescending(p => p.Start))
            form = RemoveElement(form, containing);

        foreach (var statement in Read(className, code).Statements.Where(
            s => s.Names.Overlaps(names)).Reverse())
        {
            var (start, end) = Lines(code, statement);
            code = code.Remove(start, end - start);
        }
        foreach (string name in names)
            code = Regex.Replace(code, @"^[ \t]*private\s+[\w.<>]+\s+" + Regex.Escape(name) + @"\s*;[ \t]*\r?\n", "",
                RegexOptions.Multiline);
        return (form, code);
    }

    /// <summary>
    /// Moves a component into another container: its markup moves there with the new layout's
    /// constraint in place of its old one, and its placing statements are replaced with the new
    /// container's.
    /// </summary>
    static (string Form, string Code) ChangeParent(string className, string form, string code, ChangeParentEdit move)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, move.ElementId);
        var target = Find(model, move.ParentId);
        CheckFreeDesign(SwingForm.ContainerOf(element));
        CheckFreeDesign(target);
        if (Markup.Walk(element).Contains(target)) throw new DesignEditException("A component can't go inside itself.");

        var (constraint, statements) = Placement(model, target, move.ElementId, move.Bounds, null);
        // The old layout's constraint goes; the new one's follows the opening tag.
        string edited = Unindented(form, element);
        if (element.Children.Any(c => c.LocalName == "Constraints"))
            edited = new Regex(@"\n[ \t]*<Constraints>[\s\S]*?</Constraints>").Replace(edited, "", 1);
        if (constraint is not null)
        {
            int at = edited.IndexOf('\n');
            edited = edited.Insert(at < 0 ? edited.Length : at + 1,
                string.Join('\n', constraint.Split('\n').Select(l => "  " + l)) + "\n");
        }
        form = RemoveElement(form, element);
        var (text, container) = Section(className, form, move.ParentId, "SubComponents");
        form = InsertInto(text, container, edited, null);

        foreach (var statement in Read(className, code).Statements.Where(s => IsAdd(s, move.ElementId)
            || (s.Target == move.ElementId && s.Method == "setBounds")).Reverse())
        {
            var (start, end) = Lines(code, statement);
            code = code.Remove(start, end - start);
        }
        var moved = new SwingForm(form, className);
        return (form, InsertComponentBlock(Read(className, code), moved,
            Find(moved, move.ParentId), string.Join('\n', statements)));
    }

    /// <summary>
    /// Sets or clears the handler of an element's event: its EventHandler in the markup, its listener
    /// registration in initComponents, and — when the class has none yet — its handler method. The
    /// offset returned is where the handler's body starts.
    /// </summary>
    public static (string Form, string Code, int? Offset) SetHandler(string className, string form, string code, string id, string eventName, string? method)
    {
        var model = new SwingForm(form, className);
        var element = Find(model, id);

        // The form itself has its events by its root type.
        bool root = model.IsRoot(id);
        string kind = root ? model.RootType : SwingForm.SimpleType(element);
        var swingEvent = SwingDesign.EventOf(kind, root, eventName)
            ?? throw new DesignEditException($"{kind} has no {eventName} event here.");
        // A handler already set goes first: its markup and its registration.
        if (element.Children.FirstOrDefault(c => c.LocalName == "Events") is { } events
            && events.Children.FirstOrDefault(h => h["event"] == eventName) is { } existing)
        {
            string oldHandler = existing["handler"]!;
            form = RemoveElement(form, existing);

            var parsed = Read(className, code);
            foreach (var add in parsed.Statements.Where(s => s.Target == (root ? "" : id)
                && s.Method == swingEvent.Add && s.Text.Contains(oldHandler + "(evt)", StringComparison.Ordinal))
                .Reverse())
            {
                var (start, end) = Lines(code, add);
                code = code.Remove(start, end - start);
            }
        }

        if (string.IsNullOrEmpty(method)) return (form, code, null);

        var (text, events2) = Section(className, form, id, "Events");
        form = InsertInto(text, events2, $"<EventHandler event=\"{eventName}\" listener=\"{swingEvent.Listener}\" parameters=\"{swingEvent.Args}\" handler=\"{method}\"/>");

        // The registration goes after the element's setters or its last listener; else before its
        // placement, or with the form's own statements.
        var sb = new StringBuilder().Append(Call(root ? null : id, swingEvent.Add + "(new " + (swingEvent.Adapter ?? swingEvent.Listener) + "() {\n"))
            .Append($"    public void {eventName}({swingEvent.Args} evt) {{\n")
            .Append($"        {method}(evt);\n")
            .Append("    }\n")
            .Append("});");
        var parsed2 = Read(className, code);
        var previous = PropertySetters(parsed2, root ? null : id).LastOrDefault()
            ?? parsed2.Statements.LastOrDefault(s => s.Target == (root ? "" : id)
                && (s.Method?.EndsWith("Listener", StringComparison.Ordinal) ?? false));
        if (previous is not null)
            code = InsertAfter(code, previous, sb.ToString(), parsed2.Indent);
        else if (root)
            code = InsertComponentBlock(parsed2, model, model.Root, sb.ToString());
        else
            code = parsed2.Statements.FirstOrDefault(s => IsAdd(s, id)) is { } placement
                ? InsertBefore(code, placement, sb.ToString(), parsed2.Indent)
                : InsertAtEnd(parsed2, sb.ToString());

        if (JavaSource.MethodBody(code, className, method) is { } existingMethod)
            return (form, code, JavaSource.BodyOffset(code, existingMethod));

        string nl = JavaSource.Newline(code);
        int anchor = code.IndexOf("//GEN-END:initComponents", StringComparison.Ordinal);
        if (anchor < 0) throw new DesignEditException("The class has no NetBeans initComponents (//GEN-END:initComponents).");

        int last = code.LastIndexOf("//GEN-LAST:event_", StringComparison.Ordinal);
        int after = Math.Max(anchor, last);
        int lineEnd = code.IndexOf('\n', after);
        lineEnd = lineEnd < 0 ? code.Length : lineEnd + 1;
        // After the last handler method, or after initComponents, indented like them.
        string pad = JavaSource.IndentAt(code, after);
        string handler = $"{nl}{pad}private void {method}({swingEvent.Args} evt) {{//GEN-FIRST:event_{method}{nl}{pad}    // TODO add your handling code here:{nl}{pad}}}//GEN-LAST:event_{method}{nl}";
        code = code.Insert(lineEnd, handler);
        return (form, code, code.IndexOf("// TODO add your handling code here:", lineEnd, StringComparison.Ordinal));
    }

    internal static string EncodeAttribute(string text) => Markup.Encode(text, true);

    sealed record Statement(int Start, int End, string Text, string? Target, string? Method, string? Created,
        HashSet<string> Names)
    {
        public bool ToGroup { get; init; }
    }

    sealed record Init(string Code, IReadOnlyList<Statement> Statements, int BodyOpen, int BodyClose, string Indent);
}
