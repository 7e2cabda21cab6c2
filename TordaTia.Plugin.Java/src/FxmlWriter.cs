/*
 * Applies design edits to FXML source by editing the text in place, so the rest of the file keeps
 * its layout. Apply sends each edit to a handler. Each handler parses the current text into an
 * FxmlModel, finds the element by id, and splices attributes or child markup in at character
 * offsets. InsertInto places new markup using the file's own newline and indentation, Chunk
 * removes whole lines, and EnsureImport adds any <?import?> a newly written type needs. Offsets
 * from a model only fit the text it was built from, so any handler that changes the text parses
 * again before it looks up more positions.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>Applies design edits to FXML, as text.</summary>
internal static class FxmlWriter
{
    /// <summary>
    /// Maps a type's simple name to the package its import uses. Any type not listed here is
    /// imported from javafx.scene.control by EnsureImport. Keys compare by ordinal, so case
    /// matters.
    /// </summary>
    private static readonly Dictionary<string, string> Packages = new(StringComparer.Ordinal)
    {
        ["VBox"] = "javafx.scene.layout", ["HBox"] = "javafx.scene.layout",
        ["GridPane"] = "javafx.scene.layout", ["BorderPane"] = "javafx.scene.layout",
        ["AnchorPane"] = "javafx.scene.layout", ["Pane"] = "javafx.scene.layout",
        ["StackPane"] = "javafx.scene.layout", ["FlowPane"] = "javafx.scene.layout",
        ["TilePane"] = "javafx.scene.layout", ["ColumnConstraints"] = "javafx.scene.layout",
        ["RowConstraints"] = "javafx.scene.layout", ["Region"] = "javafx.scene.layout",
        ["TextFlow"] = "javafx.scene.text", ["WebView"] = "javafx.scene.web",
        ["HTMLEditor"] = "javafx.scene.web", ["MediaView"] = "javafx.scene.media",
        ["Canvas"] = "javafx.scene.canvas", ["Double"] = "java.lang",
        ["CategoryAxis"] = "javafx.scene.chart", ["NumberAxis"] = "javafx.scene.chart",
        ["Rectangle"] = "javafx.scene.shape", ["Circle"] = "javafx.scene.shape",
        ["Ellipse"] = "javafx.scene.shape", ["Line"] = "javafx.scene.shape",
        ["Polygon"] = "javafx.scene.shape", ["Polyline"] = "javafx.scene.shape",
        ["Arc"] = "javafx.scene.shape", ["QuadCurve"] = "javafx.scene.shape",
        ["CubicCurve"] = "javafx.scene.shape", ["SVGPath"] = "javafx.scene.shape",
        ["Path"] = "javafx.scene.shape", ["MoveTo"] = "javafx.scene.shape",
        ["LineTo"] = "javafx.scene.shape", ["HLineTo"] = "javafx.scene.shape",
        ["VLineTo"] = "javafx.scene.shape", ["QuadCurveTo"] = "javafx.scene.shape",
        ["CubicCurveTo"] = "javafx.scene.shape", ["ArcTo"] = "javafx.scene.shape",
        ["ClosePath"] = "javafx.scene.shape", ["AreaChart"] = "javafx.scene.chart",
        ["BarChart"] = "javafx.scene.chart", ["BubbleChart"] = "javafx.scene.chart",
        ["LineChart"] = "javafx.scene.chart", ["PieChart"] = "javafx.scene.chart",
        ["ScatterChart"] = "javafx.scene.chart", ["StackedAreaChart"] = "javafx.scene.chart",
        ["StackedBarChart"] = "javafx.scene.chart", ["ImageView"] = "javafx.scene.image",
        ["Text"] = "javafx.scene.text", ["Font"] = "javafx.scene.text",
        ["Insets"] = "javafx.geometry", ["Group"] = "javafx.scene",
        ["SubScene"] = "javafx.scene", ["SwingNode"] = "javafx.embed.swing",
        ["Box"] = "javafx.scene.shape", ["Cylinder"] = "javafx.scene.shape",
        ["Sphere"] = "javafx.scene.shape", ["MeshView"] = "javafx.scene.shape",
        ["PerspectiveCamera"] = "javafx.scene", ["ParallelCamera"] = "javafx.scene",
        ["AmbientLight"] = "javafx.scene", ["PointLight"] = "javafx.scene",
    };

    /// <summary>
    /// Edits run in order, and each one sees the text the one before produced. A markup parse
    /// failure becomes a DesignEditException carrying the parser's message, so callers only need to
    /// handle that one exception type.
    /// </summary>
    public static string Apply(string text, IReadOnlyList<DesignEdit> edits)
    {
        foreach (DesignEdit edit in edits)
        {
            try { text = Apply(text, edit); }
            catch (MarkupSyntaxException e) { throw new DesignEditException("The FXML can't be read: " + e.Message); }
        }
        return text;
    }

    /// <summary>
    /// The first matching arm wins, so the order matters. Spacing values, "points" and fonts are
    /// caught before the general SetPropertyEdit arm. ChangeOrderEdit maps to-front to
    /// int.MaxValue, which ChangeIndex clamps to the last sibling. An add with no parent is
    /// refused.
    /// </summary>
    private static string Apply(string text, DesignEdit edit) => edit switch
    {
        SetPropertyEdit { Value: DesignSpacing spacing } set => SetInsets(text, set.ElementId, set.Property, spacing),
        SetPropertyEdit { Property: "points" } set => SetPoints(text, set.ElementId, Format(set.Value)),
        ResetPropertyEdit { Property: "points" } reset => SetPoints(text, reset.ElementId, null),
        SetPropertyEdit { Value: DesignFont } => throw new DesignEditException("A JavaFX font is set in the FXML for now."),
        SetPropertyEdit set => SetAttribute(text, set.ElementId, set.Property, Format(set.Value)),
        ResetPropertyEdit reset => SetAttribute(text, reset.ElementId, reset.Property, null),
        SetBoundsEdit set => SetBounds(text, set.ElementId, set.Bounds),
        SetSlotEdit set => SetSlot(text, set.ElementId, set.Slot),
        ChangeIndexEdit index => ChangeIndex(text, index.ElementId, index.Index),
        ChangeOrderEdit order => ChangeIndex(text, order.ElementId, order.ToFront ? int.MaxValue : 0),
        AddElementEdit add => Add(text, add.Element, add.ParentId ?? throw new DesignEditException("JavaFX has no component tray."), add.Index),
        RemoveElementEdit remove => Remove(text, remove.ElementId),
        ChangeParentEdit move => ChangeParent(text, move),
        _ => throw new DesignEditException("FXML can't make a " + edit.GetType().Name + " yet."),
    };

    /// <summary>
    /// Throws a readable error naming the id instead of returning null, so handlers can use the
    /// result directly.
    /// </summary>
    private static MarkupElement Find(FxmlModel model, string id) =>
        model.Find(id) ?? throw new DesignEditException($"There's no {id} here.");

    /// <summary>A design value as it goes in FXML.</summary>
    internal static string Format(DesignValue? value) => value switch
    {
        DesignText text => text.Value,
        DesignNumber number => Number(number.Value),
        DesignBool boolean => boolean.Value ? "true" : "false",
        DesignEnum choice => choice.Value,
        DesignColor { Name: { } name } => name,
        DesignColor { A: 255 } color => $"#{color.R:x2}{color.G:x2}{color.B:x2}",
        DesignColor color => $"#{color.R:x2}{color.G:x2}{color.B:x2}{color.A:x2}",
        DesignOpaque opaque => opaque.Source ?? "",
        _ => throw new DesignEditException("That value can't be written in FXML."),
    };

    /// <summary>
    /// Rounds to two decimals and always writes at least one decimal digit, in invariant culture.
    /// For example, 12 gives "12.0", 3.14159 gives "3.14" and 2.5 gives "2.5". Math.Round's default
    /// rounds midpoints to even, so 0.125 gives "0.12".
    /// </summary>
    private static string Number(double value) => Math.Round(value, 2).ToString("0.0#", CultureInfo.InvariantCulture);

    /// <summary>The attribute, its value replaced, added, removed when <paramref name="value"/> is null.</summary>
    private static string SetAttribute(string text, string id, string name, string? value)
    {
        // Each call parses afresh, because earlier edits may have moved every offset.
        MarkupElement element = Find(new FxmlModel(text), id);
        MarkupAttribute? existing = element.Attribute(name);
        // A null value means the attribute is removed.
        if (value == null)
        {
            // There is nothing to remove, so the text comes back unchanged.
            if (existing == null) return text;
            // Steps back over the whitespace before the attribute so its separator goes too. For
            // example, removing id from <Button text="a" id="b"/> leaves <Button text="a"/>.
            int start = existing.Start;
            while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
            return text.Remove(start, existing.End - start);
        }
        // The value is encoded before it is written.
        string encoded = Markup.Encode(value, true);
        // The stored value is compared with the raw new value, and an equal value leaves the text
        // untouched. Otherwise only the characters between the quotes are replaced, so the quotes
        // and surrounding layout stay as they were.
        if (existing != null)
            return existing.Value == value ? text
                : text.Remove(existing.ValueStart, existing.ValueEnd - existing.ValueStart).Insert(existing.ValueStart, encoded);
        // A new attribute goes after the last attribute, or right after the tag name when there
        // are none.
        int at = element.Attributes.Count > 0 ? element.Attributes[^1].End : element.NameEnd;
        // If the existing attributes already span lines, the new one gets its own line at the last
        // attribute's indentation. Otherwise a single space separates it.
        string indent = element.Attributes.Count > 0 && text[element.Start..element.Attributes[^1].Start].Contains('\n')
            ? JavaSource.Newline(text) + JavaSource.IndentAt(text, element.Attributes[^1].Start) : " ";
        return text.Insert(at, $"{indent}{name}=\"{encoded}\"");
    }

    /// <summary>
    /// Sets each pair in turn. Every SetAttribute parses the text again, and a null value removes
    /// that attribute.
    /// </summary>
    private static string Attributes(string text, string id, IEnumerable<(string Name, string? Value)> attributes)
    {
        foreach ((string name, string? value) in attributes)
            text = SetAttribute(text, id, name, value);
        return text;
    }

    /// <summary>
    /// The property here is a child element name such as "padding" or "VBox.margin", holding a
    /// single Insets element.
    /// </summary>
    private static string SetInsets(string text, string id, string property, DesignSpacing? spacing)
    {
        // Only the first child with that name is considered.
        MarkupElement? existing = Find(new FxmlModel(text), id).Children.FirstOrDefault(c => c.LocalName == property);
        // Null and all-zero spacing both count as empty, which means the element should not exist.
        bool empty = spacing == null || spacing.Left == 0 && spacing.Top == 0 && spacing.Right == 0 && spacing.Bottom == 0;
        // Any existing element is removed, along with the lines it sits alone on. When the new
        // value is empty, removal is the whole edit.
        if (existing != null)
        {
            (int from, int to) = Chunk(text, existing);
            text = text.Remove(from, to - from);
            if (empty) return text;
        }
        else if (empty) return text;
        // The spacing cannot be null here, because null counts as empty and has already returned.
        DesignSpacing value = spacing!;
        // Only the non-zero sides are written, in the order top, right, bottom, left. For example,
        // left 8 and top 4 give ` top="4.0" left="8.0"`.
        string attributes = string.Concat(new (string Name, double Value)[]
        { ("top", value.Top), ("right", value.Right), ("bottom", value.Bottom), ("left", value.Left) }
            .Where(p => p.Value != 0).Select(p => $" {p.Name}=\"{Number(p.Value)}\""));
        // The import is added first; InsertChild then parses the text with the import already in
        // it.
        text = EnsureImport(text, "Insets");
        // The block is written with four-space inner indentation and goes in as the element's
        // first child, where InsertInto prefixes each line with the child indentation.
        return InsertChild(text, id, $"<{property}>\n    <Insets{attributes}/>\n</{property}>", first: true);
    }

    /// <summary>
    /// The root only gets its preferred size, since it has no parent to place it in. Any other
    /// element's bounds become a slot, and SetSlot decides per parent whether X and Y go to layout,
    /// anchors or a left/top margin.
    /// </summary>
    private static string SetBounds(string text, string id, DesignRect bounds)
    {
        FxmlModel model = new(text);
        if (Find(model, id) == model.Root)
            return Attributes(text, id, new[] { ("prefWidth", Number(bounds.Width)), ("prefHeight", Number(bounds.Height)) });
        return SetSlot(text, id, new DesignSlot
        {
            Left = bounds.X, Top = bounds.Y, Width = bounds.Width, Height = bounds.Height,
            Margin = new DesignSpacing(bounds.X, bounds.Y, 0, 0),
        });
    }

    /// <summary>Where the element goes with its parent: cell, anchors, layout position, or its margins.</summary>
    private static string SetSlot(string text, string id, DesignSlot slot)
    {
        // SetSlot writes every slot attribute, setting the ones that fit this parent and removing
        // the rest.
        MarkupElement element = Find(new FxmlModel(text), id);
        // This is the enclosing node's name, or empty when there is none.
        string parent = FxmlModel.ParentNode(element)?.LocalName ?? "";
        bool grid = parent == "GridPane";
        // Free parents place children by coordinates instead of by a layout.
        bool free = parent is "AnchorPane" or "Pane" or "Group";
        // An element that already has a left or top anchor keeps being placed by anchors rather
        // than layoutX and layoutY.
        bool anchored = element["AnchorPane.leftAnchor"] != null || element["AnchorPane.topAnchor"] != null;
        (string? horizontal, string? vertical) = FxmlModel.SizeAttributes(element.LocalName);
        // Direct yields a null for every attribute that doesn't apply. This clears grid or
        // position attributes left over from a previous parent.
        text = Attributes(text, id, Direct());
        // Margin elements meant for a different parent are removed, such as an HBox.margin left
        // behind after a move into a VBox. ToList fixes the set before the text changes, and each
        // SetInsets finds the element again by id.
        foreach (MarkupElement other in Find(new FxmlModel(text), id).Children
            .Where(c => c.LocalName.EndsWith(".margin", StringComparison.Ordinal) && c.LocalName != parent + ".margin").ToList())
            text = SetInsets(text, id, other.LocalName, null);
        // Free parents position by coordinates, so no margin is written for them. Elsewhere
        // SetInsets writes the slot's margin, or removes it when the margin is null or zero.
        return free ? text : SetInsets(text, id, parent + ".margin", slot.Margin);

        // This iterator is lazy and runs while Attributes enumerates it. It uses the flags
        // computed from the text before any attribute changed.
        IEnumerable<(string, string?)> Direct()
        {
            // The size attribute names depend on the element type, and a null name means that
            // direction has no size attribute.
            if (horizontal != null) yield return (horizontal, FormatOptionalNumber(slot.Width));
            if (vertical != null) yield return (vertical, FormatOptionalNumber(slot.Height));
            // The grid defaults are left out: a row or column of 0 and a span of 1 give null, as
            // does any non-grid parent, so the attribute is removed.
            yield return ("GridPane.rowIndex", FormatOptionalInteger(grid && slot.Row != 0, slot.Row));
            yield return ("GridPane.columnIndex", FormatOptionalInteger(grid && slot.Column != 0, slot.Column));
            yield return ("GridPane.rowSpan", FormatOptionalInteger(grid && slot.RowSpan != 1, slot.RowSpan));
            yield return ("GridPane.columnSpan", FormatOptionalInteger(grid && slot.ColumnSpan != 1, slot.ColumnSpan));
            // Alignment is only written in a grid. An alignment with no keyword gives null, which
            // removes the attribute.
            yield return ("GridPane.halignment", grid ? AlignmentKeyword(slot.HorizontalAlignment, true) : null);
            yield return ("GridPane.valignment", grid ? AlignmentKeyword(slot.VerticalAlignment, false) : null);
            // Unanchored children of free parents take layoutX and layoutY. Anchored ones take
            // leftAnchor and topAnchor instead, and each pair is cleared when the other is used.
            yield return ("layoutX", free && !anchored ? FormatOptionalNumber(slot.Left) : null);
            yield return ("layoutY", free && !anchored ? FormatOptionalNumber(slot.Top) : null);
            yield return ("AnchorPane.leftAnchor", free && anchored ? FormatOptionalNumber(slot.Left) : null);
            yield return ("AnchorPane.topAnchor", free && anchored ? FormatOptionalNumber(slot.Top) : null);
        }
    }

    /// <summary>The element with its line and the lines it sits alone on.</summary>
    private static (int From, int To) Chunk(string text, MarkupElement element)
    {
        // The range widens to whole lines only when the element sits alone on them, so removing it
        // leaves no blank line behind.
        int from = element.Start, to = element.End;
        // Math.Max keeps the search start at 0 or above when the element opens the text.
        int lineStart = text.LastIndexOf('\n', Math.Max(0, from - 1)) + 1;
        // If only whitespace comes before the element on its line, the range starts at the line
        // start.
        if (string.IsNullOrWhiteSpace(text[lineStart..from])) from = lineStart;
        int lineEnd = text.IndexOf('\n', to);
        // If only whitespace follows up to the newline, the newline is taken too. On the last line
        // with no newline, the range runs to the end of the text.
        if (lineEnd >= 0 && string.IsNullOrWhiteSpace(text[to..lineEnd])) to = lineEnd + 1;
        else if (lineEnd < 0 && string.IsNullOrWhiteSpace(text[to..])) to = text.Length;
        return (from, to);
    }

    /// <summary>The element's lines with the column it sits at taken off: re-read from column 0, it keeps the shape it has.</summary>
    private static string Unindented(string text, MarkupElement element)
    {
        // This is the indentation of the line the element starts on.
        string indent = JavaSource.IndentAt(text, element.Start);
        // Line endings become \n. The first line begins at the element itself, so only later lines
        // lose the indent. A line that doesn't start with the full indent stays as it is.
        return string.Join('\n', text[element.Start..element.End].Replace("\r\n", "\n").Split('\n')
            .Select((line, i) => i > 0 && line.StartsWith(indent, StringComparison.Ordinal) ? line[indent.Length..] : line));
    }

    /// <summary>The unit of indentation the file uses at this depth: the child's indentation, minus its parent's.</summary>
    private static string Unit(string text, MarkupElement root)
    {
        // The first child of any kind is used, including holder elements.
        MarkupElement? child = root.Children.FirstOrDefault();
        // An element with no children falls back to four spaces.
        if (child == null) return "    ";
        // This is the first child's indentation with the root's removed. For example, a root at
        // column 0 with a child at a tab gives "\t".
        string unit = JavaSource.IndentAt(text, child.Start)[JavaSource.IndentAt(text, root.Start).Length..];
        // A child on the same line as the root gives an empty difference, and four spaces are used
        // instead.
        return unit.Length > 0 ? unit : "    ";
    }

    /// <summary>The markup in the container: after its children, before <paramref name="index"/>, at <paramref name="first"/>.</summary>
    private static string InsertInto(string text, MarkupElement container, MarkupElement root,
        string markup, int? index = null, bool first = false)
    {
        // This is the file's own newline, so inserted lines match the rest of the text.
        string newline = JavaSource.Newline(text);
        // The container's indentation is also the indentation of its closing tag.
        string closeIndent = JavaSource.IndentAt(text, container.Start);
        string unit = Unit(text, root);
        // Only node children count toward the index, so holder and property elements don't shift
        // positions.
        List<MarkupElement> children = container.Children.Where(FxmlModel.IsNode).ToList();
        // The new lines line up with the container's existing first child. With no children, they
        // go one unit deeper than the container.
        string childIndent = container.Children.Count > 0
            ? JavaSource.IndentAt(text, container.Children[0].Start) : closeIndent + unit;
        // Every markup line is prefixed with the child indentation and joined with the file's
        // newline.
        string inserted = string.Join(newline, markup.Replace("\r\n", "\n").Split('\n').Select(l => childIndent + l));
        // A self-closing container becomes an open tag, the new lines and a closing tag at the
        // container's indentation. For example, <VBox/> becomes <VBox>, the child lines, then
        // </VBox>.
        if (container.SelfClosing)
            return text.Remove(container.CloseStart, container.StartTagEnd - container.CloseStart)
                .Insert(container.CloseStart, $">{newline}{inserted}{newline}{closeIndent}</{container.Name}>");
        // The index picks the node child to insert before. A null or out-of-range index appends
        // instead, and first ignores the index.
        MarkupElement? existing = !first && index is { } at && at < children.Count ? children[at] : null;
        // With first set, the new markup goes before the first child of any kind.
        MarkupElement? beside = first ? container.Children.FirstOrDefault() : existing;
        if (beside != null)
        {
            // Inserting at the sibling's chunk start puts the new markup on its own lines when the
            // sibling sits alone on its line.
            int from = Chunk(text, beside).From;
            return text.Insert(from, inserted + newline);
        }
        // This is the start of the line that holds the closing tag.
        int line = text.LastIndexOf('\n', Math.Max(0, container.ContentEnd - 1)) + 1;
        // When the closing tag sits on its own line after the start tag, the markup is inserted
        // just above it.
        if (string.IsNullOrWhiteSpace(text[line..container.ContentEnd]) && line > container.StartTagEnd)
            return text.Insert(line, inserted + newline);
        // Otherwise the content ends on the closing tag's line. The markup is wrapped in newlines,
        // and the closing tag goes back to the container's indentation.
        return text.Insert(container.ContentEnd, newline + inserted + newline + closeIndent);
    }

    /// <summary>
    /// The text is parsed twice: once to find the element and once for the root that Unit measures
    /// from.
    /// </summary>
    private static string InsertChild(string text, string id, string markup, bool first = false) =>
        InsertInto(text, Find(new FxmlModel(text), id), new FxmlModel(text).Root, markup, first: first);

    /// <summary>Where this parent keeps its children: its own element, or its holder within a container.</summary>
    private static string HolderName(MarkupElement parent) => parent.LocalName switch
    {
        "BorderPane" => new[] { "center", "top", "bottom", "left", "right" }
            .FirstOrDefault(r => !parent.Children.Any(c => c.LocalName == r && c.Children.Any(FxmlModel.IsNode)))
            ?? throw new DesignEditException("The border pane's regions are all taken."),
        _ => FxmlModel.ChildHolder(parent.LocalName)!,
    };

    /// <summary>The parent holds this kind of element: else the add is refused.</summary>
    private static void CheckFits(string parent, string type)
    {
        // The article is chosen from the first letter, and only uppercase vowels count. For
        // example, "AnchorPane" gives "an AnchorPane".
        string A(string word) => "AEIOU".Contains(word[0]) ? "an " + word : "a " + word;
        string Capital(string text) => char.ToUpperInvariant(text[0]) + text[1..];
        // A type that attaches as a property of its parent is only checked against NotControls.
        // The holder and placement rules below are skipped for it.
        if (FxmlModel.AttachedProperty(type) != null)
        {
            if (FxmlModel.NotControls.Contains(parent))
                throw new DesignEditException(Capital(A(type)) + " goes on a control (a button, a field, a list…), not " + A(parent) + ": select one, then add it.");
            return;
        }
        // Some parents accept only certain child kinds, and the message names each one.
        if (FxmlModel.Holds(parent) is { } kept && !kept.Contains(type))
            throw new DesignEditException(Capital(A(parent)) + " holds " + string.Join(" or ", kept.Select(h => h + "s")) + " only: put it in one of them.");
        // Some types may only go in certain parents, and the message names each allowed parent.
        if (FxmlModel.OnlyIn(type) is { Count: > 0 } allowed && !allowed.Contains(parent))
            throw new DesignEditException(Capital(A(type)) + " goes in " + string.Join(" or ", allowed.Select(A)) + ": select one, then add it.");
    }

    /// <summary>
    /// Finds where the parent keeps its children and puts the markup there, creating the holder
    /// element if it is missing.
    /// </summary>
    private static string InsertNode(string text, string parentId, string markup, int? index)
    {
        FxmlModel model = new(text);
        MarkupElement parent = Find(model, parentId);
        // A BorderPane gives its first region not yet holding a node, and throws when all of them
        // are taken.
        string holderName = HolderName(parent);
        MarkupElement? holder = parent.Children.FirstOrDefault(c => c.LocalName == holderName);
        // A content or root holder takes a single node, so a second one is refused.
        if (holderName is "content" or "root" && holder is { } kept && kept.Children.Any(FxmlModel.IsNode))
            throw new DesignEditException($"A {parent.LocalName} holds one node: put a pane in it first.");
        // The holder exists, so the markup goes into it at the index.
        if (holder != null) return InsertInto(text, holder, model.Root, markup, index);
        // The parent already holds nodes directly, without a holder element, so the new node goes
        // beside them.
        if (parent.Children.Any(FxmlModel.IsNode)) return InsertInto(text, parent, model.Root, markup, index);
        string unit = Unit(text, model.Root);
        // The holder element is new and empty, so the index is unused. The markup is indented one
        // file unit inside the holder, and the holder is appended to the parent.
        string wrapped = $"<{holderName}>\n" + string.Join('\n', markup.Replace("\r\n", "\n").Split('\n').Select(l => unit + l)) + $"\n</{holderName}>";
        return InsertInto(text, parent, model.Root, wrapped);
    }

    private static string Remove(string text, string id)
    {
        FxmlModel model = new(text);
        MarkupElement element = Find(model, id);
        // The root can't be deleted, since the file must keep one root element.
        if (element == model.Root) throw new DesignEditException("The root can't be deleted.");
        MarkupElement? holder = FxmlModel.Holder(element);
        // A node inside a contextMenu or tooltip holder is removed together with that holder, so
        // the property element doesn't stay behind.
        MarkupElement remove = holder is { LocalName: "contextMenu" or "tooltip" } ? holder : element;
        (int from, int to) = Chunk(text, remove);
        return text.Remove(from, to - from);
    }

    private static string ChangeIndex(string text, string id, int index)
    {
        FxmlModel model = new(text);
        MarkupElement element = Find(model, id);
        // This is the direct markup parent, which may be a holder element such as a children list
        // rather than the owning node.
        MarkupElement container = element.Parent ?? throw new DesignEditException("The root can't move.");
        List<MarkupElement> siblings = container.Children.Where(FxmlModel.IsNode).ToList();
        // The index is clamped to the siblings, so int.MaxValue means the last place. For example,
        // 3 siblings and index 10 give 2.
        index = Math.Clamp(index, 0, siblings.Count - 1);
        // The element is already there, so the text is unchanged.
        if (siblings.IndexOf(element) == index) return text;
        // The markup is copied without its indentation before removal, so InsertInto can indent it
        // again at the new place.
        string markup = Unindented(text, element);
        (int from, int to) = Chunk(text, element);
        string without = text.Remove(from, to - from);
        // Removal shifted every offset, so the text is parsed again.
        FxmlModel removed = new(without);
        // The owning node is found again by its id in the new model, falling back to the root when
        // it has none.
        MarkupElement root = FxmlModel.ParentNode(element) is { } owner && model.IdOf.TryGetValue(owner, out string? ownerId)
            ? Find(removed, ownerId) : removed.Root;
        // When the markup parent is a holder element, the holder with the same name under the
        // re-found owner is used.
        MarkupElement holder = container == FxmlModel.ParentNode(element) ? root
            : root.Children.First(c => c.LocalName == container.LocalName);
        // The index now counts the remaining siblings. For A B C, moving A to 2 leaves B C, index
        // 2 is out of range and appends, giving B C A. Moving C to 0 gives C A B.
        return InsertInto(without, holder, removed.Root, markup, index);
    }

    private static string Add(string text, DesignElement element, string parentId, int? index)
    {
        // Walks the whole subtree for the extra types it needs: axis types for charts, and Double
        // for polygons and polylines.
        IEnumerable<string> Extra(DesignElement m) => m.Children.SelectMany(Extra)
            .Concat(Axes(m.Type) is { } axes ? new[] { axes.X, axes.Y } : Enumerable.Empty<string>())
            .Concat(m.Type is "Polygon" or "Polyline" ? new[] { "Double" } : Enumerable.Empty<string>());
        string parentType = Find(new FxmlModel(text), parentId).LocalName;
        // The parent is checked before any change, so a refused add leaves the text untouched.
        CheckFits(parentType, element.Type);
        // Each type in the new subtree gets an import. Repeats are harmless, since EnsureImport
        // skips an import that is already present.
        foreach (string import in Types(element)) text = EnsureImport(text, import);
        foreach (string import in Extra(element).Distinct()) text = EnsureImport(text, import);
        // This mirrors NodeMarkup, which writes a margin Insets only for a non-zero margin under a
        // parent that isn't free.
        if (element.Slot?.Margin is { } margin && (margin.Left != 0 || margin.Top != 0 || margin.Right != 0 || margin.Bottom != 0)
            && parentType is not ("AnchorPane" or "Pane" or "Group")) text = EnsureImport(text, "Insets");
        // A type that attaches as a property replaces any existing value of that property. The
        // index is unused for it.
        if (FxmlModel.AttachedProperty(element.Type) is { } property)
            return Attach(text, parentId, property, NodeMarkup(element, parentType));
        return InsertNode(text, parentId, NodeMarkup(element, parentType), index);
    }

    /// <summary>The points of a polygon or a polyline, or the points attribute for anything else.</summary>
    private static string SetPoints(string text, string id, string? points)
    {
        FxmlModel model = new(text);
        MarkupElement element = Find(model, id);
        // Types other than Polygon and Polyline keep their points in a plain attribute.
        if (element.LocalName is not ("Polygon" or "Polyline"))
            return SetAttribute(text, id, "points", points);
        // A polygon's points live in a child list, and any old list is removed first.
        MarkupElement? existing = element.Children.FirstOrDefault(c => c.LocalName == "points");
        if (existing != null)
        {
            (int from, int to) = Chunk(text, existing);
            text = text.Remove(from, to - from);
            // The removal moved offsets, so the text is parsed again.
            model = new FxmlModel(text);
            element = Find(model, id);
        }
        // Blank or null points mean the edit was only a removal.
        if (string.IsNullOrWhiteSpace(points)) return text;
        // The new list goes in after the element's other children.
        text = InsertInto(text, element, model.Root, PointsMarkup(points, Unit(text, model.Root)));
        // The import is added only when a list was actually written.
        return EnsureImport(text, "Double");
    }

    /// <summary>The points as an FXML list of doubles, x then y.</summary>
    private static string PointsMarkup(string points, string unit = "    ")
    {
        // Commas and whitespace both separate values, so "10,20 30,40" gives 10, 20, 30 and 40.
        // Any token that isn't a number raises a readable error.
        IEnumerable<double> numbers = points.Split(new[] { ',', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(v => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double n) ? n
                : throw new DesignEditException($"\"{v}\" isn't a number: points are numbers, x then y."));
        // Each value becomes one Double element, written through Number, so 10 gives
        // fx:value="10.0".
        return "<points>\n" + string.Join('\n', numbers.Select(v => unit + "<Double fx:value=\"" + Number(v) + "\"/>")) + "\n</points>";
    }

    /// <summary>
    /// Every chart in Charts except PieChart gets axes. Scatter and bubble charts take a number
    /// axis on both sides; the others take a category x axis and a number y axis.
    /// </summary>
    private static (string X, string Y)? Axes(string type) =>
        FxmlModel.Charts.Contains(type) && type != "PieChart"
            ? (type is "ScatterChart" or "BubbleChart" ? ("NumberAxis", "NumberAxis") : ("CategoryAxis", "NumberAxis"))
            : null;

    /// <summary>The property holding the node: existing or added.</summary>
    private static string Attach(string text, string parentId, string property, string markup)
    {
        // Puts the node in the parent's property element, replacing any value the property already
        // had.
        FxmlModel model = new(text);
        MarkupElement parent = Find(model, parentId);
        MarkupElement? existing = parent.Children.FirstOrDefault(c => c.LocalName == property);
        if (existing != null)
        {
            (int from, int to) = Chunk(text, existing);
            text = text.Remove(from, to - from);
            // The removal moved offsets, so the text is parsed again before inserting.
            model = new FxmlModel(text);
            parent = Find(model, parentId);
        }
        string unit = Unit(text, model.Root);
        // Each markup line is indented one file unit inside the property element, which is
        // appended to the parent.
        string child = $"<{property}>\n" + string.Join('\n', markup.Replace("\r\n", "\n").Split('\n')
            .Select(l => unit + l)) + $"\n</{property}>";
        return InsertInto(text, parent, model.Root, child);
    }

    /// <summary>
    /// Lists the element's type first, then its children's types, recursively. Duplicates can
    /// occur.
    /// </summary>
    private static IEnumerable<string> Types(DesignElement element) =>
        element.Children.SelectMany(Types).Prepend(element.Type);

    /// <summary>
    /// Builds the markup for a new element and its subtree from column 0, with four-space inner
    /// indentation.
    /// </summary>
    private static string NodeMarkup(DesignElement element, string parentType)
    {
        var attributes = new List<(string Name, string Value)>();
        // An id starting with '#' gets no fx:id attribute. Otherwise fx:id is written first.
        if (!element.Id.StartsWith('#')) attributes.Add(("fx:id", element.Id));
        // The ordinal sorted dictionary fixes the order of the remaining attributes. Slot values
        // written later replace any property with the same name.
        var directAttributes = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach ((string name, DesignValue value) in element.Properties) directAttributes[name] = Format(value)!;
        string? slotMarkup = null;
        if (element.Slot is { } slot)
        {
            (string? horizontal, string? vertical) = FxmlModel.SizeAttributes(element.Type);
            // Sizes are only written when both the value and an attribute name for this type
            // exist.
            if (slot.Width is { } width && horizontal != null) directAttributes[horizontal] = Number(width);
            if (slot.Height is { } height && vertical != null) directAttributes[vertical] = Number(height);
            switch (parentType)
            {
                case "GridPane":
                    // Defaults are left out: a row or column of 0 and a span of 1 write nothing.
                    if (slot.Row != 0) directAttributes["GridPane.rowIndex"] = slot.Row.ToString(CultureInfo.InvariantCulture);
                    if (slot.Column != 0) directAttributes["GridPane.columnIndex"] = slot.Column.ToString(CultureInfo.InvariantCulture);
                    if (slot.RowSpan != 1) directAttributes["GridPane.rowSpan"] = slot.RowSpan.ToString(CultureInfo.InvariantCulture);
                    if (slot.ColumnSpan != 1) directAttributes["GridPane.columnSpan"] = slot.ColumnSpan.ToString(CultureInfo.InvariantCulture);
                    if (AlignmentKeyword(slot.HorizontalAlignment, true) is { } hAlign) directAttributes["GridPane.halignment"] = hAlign;
                    if (AlignmentKeyword(slot.VerticalAlignment, false) is { } vAlign) directAttributes["GridPane.valignment"] = vAlign;
                    break;
                // Free parents always get layoutX and layoutY, as 0.0 when missing. Unlike
                // SetSlot, anchors are not considered here.
                case "AnchorPane" or "Pane" or "Group":
                    directAttributes["layoutX"] = Number(slot.Left.GetValueOrDefault());
                    directAttributes["layoutY"] = Number(slot.Top.GetValueOrDefault());
                    break;
            }
            // A margin is only written when the parent isn't free and at least one side is
            // non-zero.
            if (parentType is not ("AnchorPane" or "Pane" or "Group") && slot.Margin is { } margin && (margin.Left != 0 || margin.Top != 0 || margin.Right != 0 || margin.Bottom != 0))
            {
                string attributes2 = string.Concat(new (string Name, double Value)[]
                { ("top", margin.Top), ("right", margin.Right), ("bottom", margin.Bottom), ("left", margin.Left) }
                    .Where(p => p.Value != 0).Select(p => $" {p.Name}=\"{Number(p.Value)}\""));
                // The margin element is named after the parent type, such as "HBox.margin".
                slotMarkup = $"<{parentType}.margin>\n    <Insets{attributes2}/>\n</{parentType}.margin>";
            }
        }
        // A polygon's points are moved from the attribute list to a child list.
        string? points = element.Type is "Polygon" or "Polyline" && directAttributes.Remove("points", out string? removed) ? removed : null;
        attributes.AddRange(directAttributes.Select(p => (p.Key, p.Value)));
        // Every attribute value is encoded before it goes into the tag.
        string open = element.Type + string.Concat(attributes.Select(a => $" {a.Item1}=\"{Markup.Encode(a.Item2, true)}\""));
        // Children are written in this order: margin, points, axes, then the child holder.
        var children = new List<string>();
        if (slotMarkup != null) children.Add(slotMarkup);
        if (!string.IsNullOrWhiteSpace(points)) children.Add(PointsMarkup(points));
        if (Axes(element.Type) is { } axes)
            children.Add($"<xAxis>\n    <{axes.X} side=\"BOTTOM\"/>\n</xAxis>\n<yAxis>\n    <{axes.Y} side=\"LEFT\"/>\n</yAxis>");
        // Child elements are written recursively with this element as their parent type, inside
        // the holder this type uses.
        if (element.Children.Count > 0)
        {
            string holder = FxmlModel.ChildHolder(element.Type)!;
            children.Add($"<{holder}>\n" + string.Join('\n', element.Children.Select(c => Indent(NodeMarkup(c, element.Type)))) + $"\n</{holder}>");
        }
        // An element with no children becomes a self-closing tag.
        return children.Count == 0 ? "<" + open + "/>"
            : $"<{open}>\n" + string.Join('\n', children.Select(Indent)) + $"\n</{element.Type}>";
    }

    /// <summary>
    /// Indents by a fixed four spaces. InsertInto later adds the file's own child indentation in
    /// front of the whole block.
    /// </summary>
    private static string Indent(string markup) => string.Join('\n', markup.Split('\n').Select(l => "    " + l));

    /// <summary>The <c>&lt;?import&gt;</c> for the type, added once.</summary>
    private static string EnsureImport(string text, string type)
    {
        // Types not listed in Packages are taken to be controls.
        string package = Packages.GetValueOrDefault(type, "javafx.scene.control");
        // An exact import or a wildcard import of the package both count. For example, <?import
        // javafx.scene.layout.*?> already covers VBox.
        if (Regex.IsMatch(text, $@"<\?import\s+({Regex.Escape(package)}\.{Regex.Escape(type)}|{Regex.Escape(package)}\.\*)\s*\?>")) return text;
        string newline = JavaSource.Newline(text);
        MatchCollection imports = Regex.Matches(text, @"<\?import\s+[\w.*]+\s*\?>");
        string statement = $"<?import {package}.{type}?>";
        // The new import goes right after the last existing import.
        if (imports.Count > 0)
        {
            Match last = imports[^1];
            return text.Insert(last.Index + last.Length, newline + statement);
        }
        // With no imports, it goes after the XML declaration with a blank line between them. With
        // no declaration either, it goes at the very top.
        Match declaration = Regex.Match(text, @"<\?xml[^?]*\?>");
        return declaration.Success
            ? text.Insert(declaration.Index + declaration.Length, newline + newline + statement)
            : statement + newline + text;
    }

    private static string ChangeParent(string text, ChangeParentEdit move)
    {
        FxmlModel model = new(text);
        MarkupElement element = Find(model, move.ElementId);
        MarkupElement parent = Find(model, move.ParentId);
        // The move is refused when the target parent turns up while walking the moved element,
        // since a node can't go inside itself.
        if (Markup.Walk(element).Contains(parent)) throw new DesignEditException("A node can't go inside itself.");
        // The target parent is checked before any change, so a refused move leaves the text
        // untouched.
        CheckFits(parent.LocalName, element.LocalName);
        // The markup is copied before removal and loses its indentation, so it can be indented
        // again at the new place.
        string markup = Unindented(text, element);
        (int from, int to) = Chunk(text, element);
        string without = text.Remove(from, to - from);
        // The parent is found again by id in the text without the element.
        text = InsertNode(without, move.ParentId, markup, move.Index);
        FxmlModel after = new(text);
        List<MarkupElement> children = FxmlModel.DesignChildren(Find(after, move.ParentId)).ToList();
        // The moved element is found by its id when it has one not starting with '#'. Otherwise it
        // is taken to sit at the index, clamped, or last when there is no index.
        MarkupElement moved = children.FirstOrDefault(c => !move.ElementId.StartsWith('#') && after.IdOf[c] == move.ElementId)
            ?? children[Math.Clamp(move.Index ?? children.Count - 1, 0, children.Count - 1)];
        // Without a slot, the move's bounds give the position and size.
        DesignSlot local = move.Slot ?? new DesignSlot { Left = move.Bounds.X, Top = move.Bounds.Y, Width = move.Bounds.Width, Height = move.Bounds.Height };
        // SetSlot runs under the new parent, so attributes and margins from the old parent are
        // cleared or rewritten.
        return SetSlot(text, after.IdOf[moved], local);
    }

    /// <summary>The number as an FXML value, or null when there is none.</summary>
    internal static string? FormatOptionalNumber(double? value) => value is { } v ? Number(v) : null;

    /// <summary>The index as a text for a named attribute, for when there is an attribute.</summary>
    internal static string? FormatOptionalInteger(bool keep, int value) => keep ? value.ToString(CultureInfo.InvariantCulture) : null;

    /// <summary>The alignment's FXML name, for when there is one.</summary>
    internal static string? AlignmentKeyword(DesignAlignment alignment, bool horizontal) => alignment switch
    {
        DesignAlignment.Start => horizontal ? "LEFT" : "TOP",
        DesignAlignment.Center => "CENTER",
        DesignAlignment.End => horizontal ? "RIGHT" : "BOTTOM",
        _ => null,
    };
}
