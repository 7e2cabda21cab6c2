using System.Globalization;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Applies design edits to the XAML source, element by element, without
/// rewriting the rest of the file. Comments, blank lines, x:Class and
/// resources keep whatever bytes they had, because we only ever replace a
/// span or insert a string at one.
/// </summary>
internal static class XamlWriter
{
    public static string Apply(XamlFramework framework, string text, IReadOnlyList<DesignEdit> edits)
    {
        foreach (var edit in edits)
        {
            try
            {
                // Each edit works on the text the previous one produced. A failure stops the whole
                // batch, and no partly edited text is returned.
                text = Apply(framework, text, edit);
            }
            catch (MarkupSyntaxException error)
            {
                throw new DesignEditException("The XAML can't be read: " + error.Message);
            }
        }
        return text;
    }

    private static string Apply(XamlFramework framework, string text, DesignEdit edit) => edit switch
    {
        SetPropertyEdit set => SetProperty(text, set.ElementId, set.Property, set.Value),
        ResetPropertyEdit reset => ResetProperty(text, reset.ElementId, reset.Property),
        SetBoundsEdit bounds => SetBounds(framework, text, bounds.ElementId, bounds.Bounds),
        SetSlotEdit slot => SetSlot(text, slot.ElementId, slot.Slot),
        ChangeIndexEdit index => ChangeIndex(text, index.ElementId, index.Index),
        ChangeOrderEdit order => ChangeIndex(text, order.ElementId, order.ToFront ? int.MaxValue : 0),
        AddElementEdit add => Add(framework, text, add.Element,
            add.ParentId ?? throw new DesignEditException("XAML has no component tray."), add.Index),
        RemoveElementEdit remove => Remove(text, remove.ElementId),
        ChangeParentEdit change => ChangeParent(text, change),
        _ => throw new DesignEditException("XAML can't make a " + edit.GetType().Name + " yet."),
    };

    private static MarkupElement Find(XamlModel model, string id) =>
        model.Find(id) ?? throw new DesignEditException("There's no " + id + " here.");

    /// <summary>
    /// A property is an attribute when there is one, and the element's text
    /// when there isn't: TextBlock's Text is its content, and pretending it is
    /// an attribute writes markup no XML parser accepts. Editing the content
    /// means editing the chunk the element would be stored as, so the indent and
    /// the line ending stay with the rest of the file.
    /// </summary>
    private static string SetProperty(string text, string id, string property, DesignValue value)
    {
        var element = Find(new XamlModel(text), id);
        if (element.Attribute(property) == null
            && XamlFramework.ContentProperty(element.LocalName) == property
            && element.Texts.Count > 0 && element.Elements.Any() != true)
        {
            var lead = element.Texts[0].Item1;
            var trail = element.Texts[^1].Item2;
            var content = text[lead..trail];
            var shown = content.TrimStart();
            var leading = content.Length - shown.Length;
            var trailing = shown.Length - shown.TrimEnd().Length;
            // Only the trimmed text is replaced, so its surrounding whitespace stays. For "\n
            // Hi\n  " the leading 5 and trailing 3 characters are kept and "Hi" alone is swapped.
            text = text.Remove(lead + leading, trail - trailing - lead - leading);
            return text.Insert(lead + leading, Markup.Encode(Format(value), false));
        }
        return SetAttribute(text, element, property, Format(value));
    }

    private static string ResetProperty(string text, string id, string property)
    {
        var element = Find(new XamlModel(text), id);
        var attribute = element.Attribute(property);
        return attribute == null ? text : RemoveAttribute(text, attribute);
    }

    private static string SetAttribute(string text, MarkupElement element, string name, string value)
    {
        var encoded = Markup.Encode(value, true);
        var attribute = element.Attribute(name);
        if (attribute != null)
        {
            // Only the value between the quotes is replaced, so the quote style and spacing stay.
            return text.Remove(attribute.ValueStart, attribute.ValueEnd - attribute.ValueStart)
                .Insert(attribute.ValueStart, encoded);
        }
        // A new attribute goes after the last one, or after the name: that is
        // where Blend puts it and where a diff is easiest to read.
        var offset = element.Attributes.Count > 0
            ? element.Attributes[^1].End
            : element.NameEnd;
        // When the start tag already breaks lines before its last attribute, the new one goes on a
        // line of its own with that attribute's indent.
        var separator = element.Attributes.Count > 0
            && text[element.Start..element.Attributes[^1].Start].Contains('\n')
            ? Newline(text) + IndentAt(text, element.Attributes[^1].Start)
            : " ";
        return text.Insert(offset, $"{separator}{name}=\"{encoded}\"");
    }

    private static string RemoveAttribute(string text, MarkupAttribute attribute)
    {
        // Removing the separator too, so no double space is left behind.
        var start = attribute.Start;
        while (start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
        // The walk back also crosses line breaks, so an attribute on its own line takes its line
        // break and indent with it.
        return text.Remove(start, attribute.End - start);
    }

    /// <summary>
    /// Returns null when there is nothing to do: the value is already there, or an absent attribute
    /// is being removed.
    /// </summary>
    private static string? SetOrRemove(string text, string id, string name, string? value)
    {
        var element = Find(new XamlModel(text), id);
        var attribute = element.Attribute(name);
        if (value == null)
        {
            return attribute == null ? null : RemoveAttribute(text, attribute);
        }
        return attribute?.Value == value ? null : SetAttribute(text, element, name, value);
    }

    private static string Attributes(string text, string id, IEnumerable<(string Name, string? Value)> attributes)
    {
        foreach (var (name, value) in attributes)
        {
            // Every attribute parses the text again, because the edit before it moved the offsets.
            // A null result means nothing changed.
            text = SetOrRemove(text, id, name, value) ?? text;
        }
        return text;
    }

    /// <summary>
    /// A known color name is written as the name. Full alpha drops the alpha byte: A=0x80, R=0xFF,
    /// G=0, B=0 gives "#80FF0000".
    /// </summary>
    internal static string Format(DesignValue value) => value switch
    {
        DesignText text => text.Value,
        DesignNumber number => Number(number.Value),
        DesignBool flag => flag.Value ? "True" : "False",
        DesignEnum choice => choice.Value,
        DesignSpacing spacing => Thickness(spacing),
        DesignColor color when color.Name is string name && System.Drawing.Color.FromName(name).IsKnownColor => name,
        DesignColor color => color.A == 0xFF
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}",
        DesignPoint point => Number(point.X) + "," + Number(point.Y),
        DesignSize size => Number(size.Width) + "," + Number(size.Height),
        DesignFont font => font.Family,
        DesignReference reference => "{Binding ElementName=" + reference.ElementId + "}",
        DesignOpaque opaque => opaque.Source ?? "",
        _ => throw new DesignEditException("That value can't be written in XAML."),
    };

    /// <summary>
    /// Two decimals at most, trailing zeros dropped, always with a '.' separator: 3.0 gives "3",
    /// 1.2345 gives "1.23".
    /// </summary>
    private static string Number(double value) =>
        Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// (4,4,4,4) is written "4", and (10,20,0,0) is written "10,20,0,0".
    /// </summary>
    private static string Thickness(DesignSpacing spacing) =>
        spacing.Left == spacing.Top && spacing.Top == spacing.Right && spacing.Right == spacing.Bottom
            ? Number(spacing.Left)
            : $"{Number(spacing.Left)},{Number(spacing.Top)},{Number(spacing.Right)},{Number(spacing.Bottom)}";

    /// <summary>
    /// Moving or resizing an element sends the origin and the size as one edit.
    /// An element keeps the slot it has, with the origin as its margin. The root
    /// writes its size instead, and a window that has its own Width gets the
    /// chrome added back, because its bounds include the title bar.
    /// </summary>
    private static string SetBounds(XamlFramework framework, string text, string id, DesignRect bounds)
    {
        var model = new XamlModel(text);
        var element = Find(model, id);
        if (element == model.Root)
        {
            // Only a window with a runtime Width and no design-time size is
            // written as Width and Height, and only that one includes the chrome.
            var runtime = element.LocalName == "Window";
            // The design-time pair is written for any root that isn't a Window, and for a Window
            // only when it has no Width but has d:DesignWidth. Chrome is added only when Width and
            // Height are written.
            var design = !runtime || (element["Width"] == null && element["d:DesignWidth"] != null);
            var (chromeW, chromeH) = runtime && !design ? framework.Dialect.Chrome : (0.0, 0.0);
            return Attributes(text, id, new[]
            {
                (design ? "d:DesignWidth" : "Width", (string?)Number(bounds.Width + chromeW)),
                (design ? "d:DesignHeight" : "Height", (string?)Number(bounds.Height + chromeH)),
            });
        }
        // Left and Top alignment make the margin measure from the host's top-left corner, so the
        // origin lands where it was dropped. Row, column and dock come from the existing slot.
        var slot = XamlFramework.Slot(element) with
        {
            Margin = new DesignSpacing(bounds.X, bounds.Y, 0, 0),
            Width = bounds.Width,
            Height = bounds.Height,
            HorizontalAlignment = DesignAlignment.Start,
            VerticalAlignment = DesignAlignment.Start,
        };
        return SetSlot(text, id, slot);
    }

    /// <summary>
    /// A slot is written as the attributes the host already understands. A
    /// Canvas has coordinates, a Grid or DockPanel has cells: the other panel's
    /// attributes mean nothing there and are removed rather than left behind.
    /// </summary>
    private static string SetSlot(string text, string id, DesignSlot slot)
    {
        var element = Find(new XamlModel(text), id);
        // Without a parent every host-specific attribute is removed. Null values below remove
        // their attribute: zero margin, no size, Stretch alignment, row and column 0, span 1.
        var parent = element.Parent?.LocalName ?? "";
        var grid = parent == "Grid";
        var dock = parent == "DockPanel";
        var canvas = parent == "Canvas";
        return Attributes(text, id, new[]
        {
            ("Margin", slot.Margin is { Left: 0, Top: 0, Right: 0, Bottom: 0 } ? null : Thickness(slot.Margin)),
            ("Width", NumberOrNull(slot.Width)),
            ("Height", NumberOrNull(slot.Height)),
            ("HorizontalAlignment", slot.HorizontalAlignment switch
            {
                DesignAlignment.Start => "Left",
                DesignAlignment.Center => "Center",
                DesignAlignment.End => "Right",
                _ => null,
            }),
            ("VerticalAlignment", slot.VerticalAlignment switch
            {
                DesignAlignment.Start => "Top",
                DesignAlignment.Center => "Center",
                DesignAlignment.End => "Bottom",
                _ => null,
            }),
            ("Grid.Row", KeepIf(grid && slot.Row != 0, slot.Row.ToString(CultureInfo.InvariantCulture))),
            ("Grid.Column", KeepIf(grid && slot.Column != 0, slot.Column.ToString(CultureInfo.InvariantCulture))),
            ("Grid.RowSpan", KeepIf(grid && slot.RowSpan != 1, slot.RowSpan.ToString(CultureInfo.InvariantCulture))),
            ("Grid.ColumnSpan", KeepIf(grid && slot.ColumnSpan != 1, slot.ColumnSpan.ToString(CultureInfo.InvariantCulture))),
            ("DockPanel.Dock", KeepIf(dock && (slot.Dock != DesignDock.None || element["DockPanel.Dock"] != null), slot.Dock.ToString())),
            ("Canvas.Left", KeepIf(canvas, NumberOrNull(slot.Left))),
            ("Canvas.Top", KeepIf(canvas, NumberOrNull(slot.Top))),
        });
    }

    /// <summary>
    /// The span an element occupies, widened to whole lines when nothing else
    /// shares them, so cutting it out leaves no blank line behind.
    /// </summary>
    private static (int Start, int End) Chunk(string text, MarkupElement element)
    {
        var start = element.Start;
        var lineStart = text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        if (string.IsNullOrWhiteSpace(text[lineStart..start]))
        {
            start = lineStart;
        }
        var end = element.End;
        var lineEnd = text.IndexOf('\n', end);
        // '\r' counts as whitespace, so a CRLF line end leaves together with the element.
        if (lineEnd >= 0 && string.IsNullOrWhiteSpace(text[end..lineEnd]))
        {
            end = lineEnd + 1;
        }
        else if (lineEnd < 0 && string.IsNullOrWhiteSpace(text[end..]))
        {
            end = text.Length;
        }
        return (start, end);
    }

    /// <summary>
    /// The element's markup without the indentation the file gave it, so it
    /// can be indented again wherever it lands. The first line has none of it
    /// to lose: the indentation was only in front of it.
    /// </summary>
    private static string Unindented(string text, MarkupElement element)
    {
        // Only lines that start with exactly the element's own indent lose it. Other lines are
        // kept as they are.
        var indent = IndentAt(text, element.Start);
        var lines = text[element.Start..element.End].Split('\n');
        return string.Join('\n', lines.Select((line, i) =>
            i > 0 && line.StartsWith(indent, StringComparison.Ordinal) ? line[indent.Length..] : line));
    }

    private static string Remove(string text, string id)
    {
        var model = new XamlModel(text);
        var element = Find(model, id);
        if (element == model.Root)
        {
            throw new DesignEditException("The window itself can't be deleted.");
        }
        var (start, end) = Chunk(text, element);
        return text.Remove(start, end - start);
    }

    /// <summary>
    /// Reordering is moving a span: there is no number to renumber anywhere in
    /// XAML. The index names the element's place among its siblings, the one
    /// its neighbours have, and is clamped to them the way drawing order is.
    /// </summary>
    private static string ChangeIndex(string text, string id, int index)
    {
        var model = new XamlModel(text);
        var element = Find(model, id);
        var parent = element.Parent
            ?? throw new DesignEditException("The window can't move.");
        var siblings = XamlModel.DesignChildren(parent).ToList();
        var from = siblings.IndexOf(element);
        // ToFront's int.MaxValue is clamped to the last place. An index equal to the current one
        // leaves the text untouched.
        index = Math.Clamp(index, 0, siblings.Count - 1);
        if (index == from)
        {
            return text;
        }
        var moved = Unindented(text, element);
        var (start, end) = Chunk(text, element);
        text = text.Remove(start, end - start);
        // The index counts the siblings left after the removal. For A, B, C, moving A to 2 removes
        // it to leave B, C; 2 is past the end, so A is appended, giving B, C, A. Moving C to 0
        // inserts it before A.
        return Insert(text, model.IdOf[parent], moved, index);
    }

    /// <summary>
    /// Markup goes in just before the first sibling it comes before, or, with
    /// no index, just inside the parent's closing tag: that is where Blend
    /// puts a new element, and where a reader expects to find it.
    /// </summary>
    private static string Insert(string text, string parentId, string markup, int? index)
    {
        var model = new XamlModel(text);
        var parent = Find(model, parentId);
        var newline = Newline(text);
        var indent = IndentAt(text, parent.Start);
        var siblings = XamlModel.DesignChildren(parent).ToList();
        var unit = Unit(text, model.Root);
        // New children copy the indent of the first existing sibling, so they match the file even
        // when that differs from the measured unit.
        var childIndent = siblings.Count > 0 ? IndentAt(text, siblings[0].Start) : indent + unit;
        // Markup from Unindented keeps a '\r' on each line of a CRLF file, and ElementMarkup uses
        // bare '\n'. Both are split the same way and joined with the file's line ending.
        var lines = markup.Replace("\r\n", "\n").Split('\n').Select(l => childIndent + l);
        var inserted = string.Join(newline, lines);
        if (parent.SelfClosing)
        {
            // A self-closing parent gets its "/>" replaced by ">", the new lines and a closing tag
            // indented like the opening one.
            return text.Remove(parent.CloseStart, parent.StartTagEnd - parent.CloseStart)
                .Insert(parent.CloseStart, $">{newline}{inserted}{newline}{indent}</{parent.Name}>");
        }
        if (index is int at && at < siblings.Count)
        {
            // The chunk start equals the sibling's own start only when other markup shares its
            // line.
            var start = Chunk(text, siblings[at]).Start;
            // A sibling that shares its line with other markup gets the new
            // markup in front of it on that line, followed by a line break.
            return start == siblings[at].Start && start > 0 && text[start - 1] != '\n'
                ? text.Insert(start, inserted.TrimStart() + newline + childIndent)
                : text.Insert(start, inserted + newline);
        }
        var lineStart = text.LastIndexOf('\n', Math.Max(0, parent.ContentEnd - 1)) + 1;
        // The new markup goes on its own line before the closing tag when that tag starts a line
        // after the start tag. Otherwise line breaks are added around it, so the closing tag keeps
        // the parent's indent.
        return string.IsNullOrWhiteSpace(text[lineStart..parent.ContentEnd]) && lineStart > parent.StartTagEnd
            ? text.Insert(lineStart, inserted + newline)
            : text.Insert(parent.ContentEnd, newline + inserted + newline + indent);
    }

    /// <summary>
    /// One level of indentation, measured the way the file already measures
    /// it, so markup dropped into a Blend-style file matches it.
    /// </summary>
    private static string Unit(string text, MarkupElement root)
    {
        var first = root.Children.FirstOrDefault();
        if (first == null)
        {
            return "    ";
        }
        // The unit is what the first child's indent adds to the root's. A root at column 0 with a
        // child at "  " gives "  ". With no children, or no extra indent, it is four spaces.
        var extra = IndentAt(text, first.Start)[IndentAt(text, root.Start).Length..];
        return extra.Length > 0 ? extra : "    ";
    }

    private static string Add(XamlFramework framework, string text, DesignElement element, string parentId, int? index)
    {
        var model = new XamlModel(text);
        var parent = Find(model, parentId);
        // A parent that is neither a panel nor an item host takes one child.
        if (!XamlModel.Panels.Contains(parent.LocalName) && !XamlModel.ItemHosts.Contains(parent.LocalName)
            && XamlModel.DesignChildren(parent).Any())
        {
            throw new DesignEditException(
                "A " + parent.LocalName + " holds one element: put a panel in it first.");
        }
        return Insert(text, parentId, ElementMarkup(framework, element, parent.LocalName, Unit(text, model.Root)), index);
    }

    private static string ElementMarkup(XamlFramework framework, DesignElement element, string parentType, string unit)
    {
        var attributes = new List<(string Name, string Value)>();
        // An id starting with '#' gets no name attribute.
        if (!element.Id.StartsWith('#'))
        {
            attributes.Add((framework.Dialect.NameAttribute, element.Id));
        }
        // Properties and slot attributes are written in ordinal order after the name, and a slot
        // attribute replaces a property of the same name.
        var written = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in element.Properties)
        {
            written[name] = Format(value);
        }
        if (element.Slot is { } slot)
        {
            foreach (var (name, value) in SlotAttributes(slot, parentType))
            {
                written[name] = value;
            }
        }
        attributes.AddRange(written.Select(p => (p.Key, p.Value)));
        var open = element.Type + string.Concat(attributes.Select(
            a => $" {a.Name}=\"{Markup.Encode(a.Value, true)}\""));
        if (element.Children.Count == 0)
        {
            return "<" + open + "/>";
        }
        // Each nesting level prefixes every line of a child with one more unit. Line endings stay
        // '\n' here and Insert converts them.
        var lines = element.Children.Select(c => ElementMarkup(framework, c, element.Type, unit).Replace("\n", "\n" + unit));
        return $"<{open}>\n{string.Join("\n", lines.Select(c => unit + c))}\n</{element.Type}>";
    }

    private static IEnumerable<(string Name, string Value)> SlotAttributes(DesignSlot slot, string parentType)
    {
        if (slot.Margin is { Left: 0, Top: 0, Right: 0, Bottom: 0 } == false)
        {
            yield return ("Margin", Thickness(slot.Margin));
        }
        if (slot.Width is double width)
        {
            yield return ("Width", Number(width));
        }
        if (slot.Height is double height)
        {
            yield return ("Height", Number(height));
        }
        // Only non-defaults are written for a new element, since there is nothing to remove. Any
        // alignment other than Start and End becomes Center.
        if (slot.HorizontalAlignment != DesignAlignment.Stretch)
        {
            yield return ("HorizontalAlignment", slot.HorizontalAlignment switch
            {
                DesignAlignment.Start => "Left",
                DesignAlignment.End => "Right",
                _ => "Center",
            });
        }
        if (slot.VerticalAlignment != DesignAlignment.Stretch)
        {
            yield return ("VerticalAlignment", slot.VerticalAlignment switch
            {
                DesignAlignment.Start => "Top",
                DesignAlignment.End => "Bottom",
                _ => "Center",
            });
        }
        if (parentType == "Grid")
        {
            if (slot.Row != 0) yield return ("Grid.Row", slot.Row.ToString(CultureInfo.InvariantCulture));
            if (slot.Column != 0) yield return ("Grid.Column", slot.Column.ToString(CultureInfo.InvariantCulture));
            if (slot.RowSpan != 1) yield return ("Grid.RowSpan", slot.RowSpan.ToString(CultureInfo.InvariantCulture));
            if (slot.ColumnSpan != 1) yield return ("Grid.ColumnSpan", slot.ColumnSpan.ToString(CultureInfo.InvariantCulture));
        }
        if (parentType == "DockPanel" && slot.Dock != DesignDock.None)
        {
            yield return ("DockPanel.Dock", slot.Dock.ToString());
        }
        if (parentType == "Canvas")
        {
            if (slot.Left is double left) yield return ("Canvas.Left", Number(left));
            if (slot.Top is double top) yield return ("Canvas.Top", Number(top));
        }
    }

    private static string ChangeParent(string text, ChangeParentEdit move)
    {
        var model = new XamlModel(text);
        var moving = Find(model, move.ElementId);
        var parent = Find(model, move.ParentId);
        // Moving an element into anything Markup.Walk reaches from it is refused.
        var cycle = Markup.Walk(moving);
        if (cycle.Contains(parent))
        {
            throw new DesignEditException("An element can't go inside itself.");
        }
        if (!XamlModel.Panels.Contains(parent.LocalName) && !XamlModel.ItemHosts.Contains(parent.LocalName)
            && XamlModel.DesignChildren(parent).Any())
        {
            throw new DesignEditException(
                "A " + parent.LocalName + " holds one element: put a panel in it first.");
        }
        // Read before the removal, while the element's offsets still match the text.
        var markup = Unindented(text, moving);
        var (start, end) = Chunk(text, moving);
        text = text.Remove(start, end - start);
        text = Insert(text, move.ParentId, markup, move.Index);

        // The slot is rewritten to fit where it lands: the margin the old host
        // read is not one a Canvas or a Grid cell knows. Without a slot, the
        // bounds give the position.
        model = new XamlModel(text);
        var landed = XamlModel.DesignChildren(Find(model, move.ParentId)).ToList();
        // The moved element is found again by the same index, clamped the same way Insert treats
        // it. With no index, or with 7 among 3 children, it is the last one, at 2.
        var element = landed[Math.Clamp(move.Index ?? landed.Count - 1, 0, landed.Count - 1)];
        // Without a slot, the bounds fill both the margin and Canvas.Left/Top. SetSlot keeps the
        // Canvas pair only under a Canvas.
        var slot = move.Slot ?? new DesignSlot
        {
            Margin = new DesignSpacing(move.Bounds.X, move.Bounds.Y, 0, 0),
            Width = move.Bounds.Width,
            Height = move.Bounds.Height,
            HorizontalAlignment = DesignAlignment.Start,
            VerticalAlignment = DesignAlignment.Start,
            Left = move.Bounds.X,
            Top = move.Bounds.Y,
        };
        return SetSlot(text, model.IdOf[element], slot);
    }

    /// <summary>
    /// A single CRLF anywhere makes every inserted line end in CRLF.
    /// </summary>
    private static string Newline(string text) => text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

    private static string IndentAt(string text, int offset)
    {
        // This is the indent of the whole line, not the column of the offset, when other markup
        // comes first on that line.
        var lineStart = text.LastIndexOf('\n', Math.Max(0, offset - 1)) + 1;
        var i = lineStart;
        while (i < text.Length && (text[i] is '\t' or ' ')) i++;
        return text[lineStart..i];
    }

    internal static string? NumberOrNull(double? value) => value is double number ? Number(number) : null;

    internal static string? KeepIf(bool keep, string? value) => keep ? value : null;
}
