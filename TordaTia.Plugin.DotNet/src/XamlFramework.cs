/*
 * Turns a WPF or AvaloniaUI XAML file into a DesignDocument tree and writes edits and event
 * handlers back into the markup and its code-behind. FindDesignFile accepts a XAML file, or its
 * .cs or .vb code-behind, when its first real tag is a Window, UserControl or Page and the
 * dialect's namespace appears. Parse builds a XamlModel, then Root and Element walk it
 * recursively. Value types each attribute, Layout gives each panel its arrangement and Slot gives
 * each child its placement. SetHandler goes through XamlWriter.Apply and then adds the method to
 * the code-behind through FormLanguage.EnsureMethod. Everything that differs between the toolkits
 * comes from the XamlDialect passed in.
 */
namespace TordaTia.Plugin.DotNet;

using System.Globalization;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

/// <summary>
/// WPF and AvaloniaUI differ in elements, namespaces and property names -
/// everything else is the markup and those toolkits share. What differs is
/// isolated here and in <see cref="XamlDialect"/>, producing the same
/// <see cref="DesignDocument"/>.
/// </summary>
internal abstract class XamlFramework(XamlDialect dialect) : IUiFramework
{
    /// <summary>
    /// Per-toolkit data read throughout: file extension, XML namespace, font, window chrome, common
    /// events, the event-argument name map and the Visual Basic imports.
    /// </summary>
    internal XamlDialect Dialect { get; } = dialect;

    /// <summary>
    /// Attributes that never become properties: namespace declarations, class and name bindings,
    /// and everything under the d: and mc: prefixes. Element identity comes from model.IdOf, not
    /// from Name. Root still reads d:DesignWidth and d:DesignHeight directly from the markup.
    /// </summary>
    private static bool Hidden(string attribute) =>
        attribute.StartsWith("xmlns", StringComparison.Ordinal) ||
        attribute == "x:Class" || attribute == "x:Name" || attribute == "Name" ||
        attribute == "mc:Ignorable" || attribute.StartsWith("d:", StringComparison.Ordinal) ||
        attribute.StartsWith("mc:", StringComparison.Ordinal);

    // ================================================================= IUiFramework

    public string Id => Dialect.Id;

    public string DisplayName => Dialect.DisplayName;

    public bool CanEdit => true;

    /// <summary>No XAML designer renders living controls; the image does.</summary>
    public virtual ILiveDesign? Live => null;

    /// <summary>
    /// The base supplies no renderer; a subclass may override this.
    /// </summary>
    public virtual IDesignRenderer? Renderer => null;

    /// <summary>
    /// Accepts either the XAML itself or its code-behind. With an extension of .axaml,
    /// "View.axaml.cs" and "View.axaml.vb" both lead to "View.axaml". Anything else, or a file that
    /// doesn't exist, yields null.
    /// </summary>
    public string? FindDesignFile(string path)
    {
        // ".cs" and ".vb" are both three characters, so dropping the last three leaves the design
        // file's name.
        var designFile = path.EndsWith(Dialect.Extension, StringComparison.OrdinalIgnoreCase)
            ? path
            : path.EndsWith(Dialect.Extension + ".cs", StringComparison.OrdinalIgnoreCase) ||
              path.EndsWith(Dialect.Extension + ".vb", StringComparison.OrdinalIgnoreCase)
                ? path[..^3]
                : null;
        if (designFile is null || !File.Exists(designFile))
        {
            return null;
        }

        // Only the first 4096 characters are read, so the root tag and the namespace declaration
        // must appear within that block to be found.
        var buffer = new char[4096];
        using var reader = new StreamReader(designFile);
        var count = reader.ReadBlock(buffer, 0, buffer.Length);
        var text = new string(buffer, 0, count);
        // Finds a tag whose name starts with a letter or underscore and is followed by whitespace,
        // '/' or '>'. Because '?' and '!' aren't in the name class, "<?xml" and "<!--" never
        // match.
        var match = Regex.Match(text, @"<\s*([A-Za-z_][\w.]*)(?=[\s/>])", RegexOptions.CultureInvariant);
        // Skips any match that sits inside a comment: the last "<!--" before it comes after the
        // last "-->". With neither marker present, both searches return -1 and the match stands.
        while (match.Success && text[..(match.Index)].LastIndexOf("<!--", StringComparison.Ordinal) >
               text[..(match.Index)].LastIndexOf("-->", StringComparison.Ordinal))
        {
            match = match.NextMatch();
        }

        // The first real element must be named exactly Window, UserControl or Page, and the
        // dialect namespace must appear somewhere in the block read, in double quotes.
        return match.Success &&
               match.Groups[1].Value is "Window" or "UserControl" or "Page" &&
               text.Contains('"' + Dialect.Namespace + '"', StringComparison.Ordinal)
            ? designFile
            : null;
    }

    /// <summary>
    /// C# is tried before Visual Basic. Null when neither code-behind file exists.
    /// </summary>
    public string? FindCodeFile(string designFile) =>
        new[] { designFile + ".cs", designFile + ".vb" }.FirstOrDefault(File.Exists);

    /// <summary>
    /// A syntax error doesn't throw. The caller still gets a document, holding the message in
    /// Problems.
    /// </summary>
    public DesignDocument Parse(string designFile, string text)
    {
        XamlModel model;
        try
        {
            model = new XamlModel(text);
        }
        catch (MarkupSyntaxException exception)
        {
            // The placeholder is a bare 400 by 300 Window with no properties and no children.
            var empty = new DesignElement("#Window", "Window", DesignControlKind.Window, new DesignRect(0, 0, 400, 300), new Dictionary<string, DesignValue>(), Array.Empty<DesignElement>());
            return new DesignDocument(empty) { Problems = ["The XAML can't be read: " + exception.Message], Font = Dialect.Font };
        }

        return new DesignDocument(Root(model)) { Font = Dialect.Font };
    }

    /// <summary>
    /// The root's size depends on its kind. A Window prefers Width and Height over the design-time
    /// sizes; any other root prefers d:DesignWidth and d:DesignHeight. Example: Width="600"
    /// d:DesignWidth="500" gives 600 on a Window and 500 on a UserControl. With neither attribute,
    /// the size is 800 by 450.
    /// </summary>
    private DesignElement Root(XamlModel model)
    {
        var xaml = model.Root;
        // A missing or non-numeric attribute falls back. Nesting two calls gives the two-level
        // preference used below.
        double Number(string attribute, double fallback) =>
            xaml[attribute] is { } text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value : fallback;
        // The root is built with no parent, so Element gives it no Slot.
        var root = Element(model, xaml, null);
        var isWindow = xaml.LocalName == "Window";
        var width = Number("Width", Number("d:DesignWidth", 800));
        var height = Number("Height", Number("d:DesignHeight", 450));
        if (!isWindow)
        {
            width = Number("d:DesignWidth", Number("Width", 800));
            height = Number("d:DesignHeight", Number("Height", 450));
        }

        // Window chrome is subtracted only on a Window, and only on an axis the markup sizes
        // explicitly. A Window with no Width keeps the design width whole.
        var (borderX, borderY) = isWindow && xaml["Width"] is not null ? Dialect.Chrome : (0.0, 0.0);
        // Element leaves Bounds at default, so the root's bounds are set only here. Math.Max keeps
        // each side at least 1 after the chrome is removed.
        return root with { Bounds = new DesignRect(0, 0, Math.Max(1, width - borderX), Math.Max(1, height - (isWindow && xaml["Height"] is not null ? borderY : 0.0))), Slot = null };
    }

    /// <summary>
    /// Recursive conversion of one markup element and its subtree. A prefixed type such as
    /// "p:ColorPicker" is never looked up in Kinds, so it stays Unrecognized even if its local name
    /// matches. Its full prefixed name is kept as the element type.
    /// </summary>
    private DesignElement Element(XamlModel model, MarkupElement xaml, MarkupElement? parent)
    {
        var type = xaml.LocalName;
        var kind = xaml.Prefix == "" ? Kinds.GetValueOrDefault(type, DesignControlKind.Unrecognized) : DesignControlKind.Unrecognized;
        var properties = new Dictionary<string, DesignValue>(StringComparer.Ordinal);
        // Each visible attribute is typed by Value according to its property name.
        foreach (var attribute in xaml.Attributes.Where(attribute => !Hidden(attribute.Name)))
        {
            properties[attribute.Name] = Value(attribute.Name, attribute.Value);
        }

        // Text between tags is content where the element has a content property.
        if (xaml.Text is { Length: > 0 } content && !xaml.Elements.Any() &&
            ContentProperty(type) is { } contentProperty && !properties.ContainsKey(contentProperty))
        {
            // Runs only for an element with no child elements. An explicit attribute wins over the
            // text, so <Button Content="A">B</Button> keeps "A".
            properties[contentProperty] = new DesignText(content);
        }

        // Each child is built with this element as its parent, which gives it a Slot.
        var children = XamlModel.DesignChildren(xaml).ToList().Select(child => Element(model, child, xaml)).ToList();
        if (type == "UniformGrid")
        {
            // The child slots are rewritten so that UniformGrid order, not Grid.Row and
            // Grid.Column, decides each cell.
            children = Uniform(xaml, children);
        }

        // The Layout describes how this element arranges its children; the Slot describes where
        // its parent puts it.
        return new DesignElement(
            model.IdOf[xaml],
            xaml.Prefix == "" ? type : xaml.Name,
            kind,
            default,
            properties,
            children)
        { Layout = Layout(xaml), Slot = parent is null ? null : Slot(xaml) };
    }

    /// <summary>The property that text between an element's tags sets, or null if it has none.</summary>
    internal static string? ContentProperty(string type) => type switch
    {
        "TextBlock" or "SelectableTextBlock" or "TextBox" or "Run" => "Text",
        "Button" or "RepeatButton" or "ToggleButton" or "ComboBoxItem" or "CheckBox" or "RadioButton" or "ListBoxItem"
            or "SplitButton" or "Label" or "ContentControl" or "DropDownButton" or "StatusBarItem" or "HyperlinkButton" => "Content",
        "TabItem" or "GroupBox" or "Expander" or "MenuItem" or "HeaderedContentControl" => "Header",
        _ => null,
    };

    /// <summary>A UniformGrid arranges its children by itself, not by Grid.Row/Column.</summary>
    private static List<DesignElement> Uniform(MarkupElement grid, List<DesignElement> children)
    {
        // Only the column count matters for numbering. Children fill row by row: with 3 columns,
        // the sixth child (index 5) goes to row 1, column 2. Any existing slot keeps its margin,
        // size and spans; only Row and Column are replaced.
        var (_, columns) = UniformSize(grid, children.Count);
        return children.Select((child, index) => child with { Slot = (child.Slot ?? new DesignSlot()) with { Row = index / columns, Column = index % columns } }).ToList();
    }

    /// <summary>The real extent a UniformGrid has, from its Rows and Columns.</summary>
    private static (int Rows, int Columns) UniformSize(MarkupElement grid, int count)
    {
        // A missing or unreadable value leaves 0, which the checks below treat as "not given".
        _ = int.TryParse(grid["Rows"], CultureInfo.InvariantCulture, out var rows);
        _ = int.TryParse(grid["Columns"], CultureInfo.InvariantCulture, out var columns);
        if (columns <= 0)
        {
            // Columns come from Rows when that is set: Rows="2" with 5 children gives ceil(2.5) =
            // 3. Otherwise the grid is near-square: 5 children give ceil(√5) = 3. With no
            // children, Math.Max gives 1.
            columns = rows > 0 ? (int)Math.Ceiling(count / (double)rows) : (int)Math.Ceiling(Math.Sqrt(Math.Max(1, count)));
        }

        if (rows <= 0)
        {
            // Rows follow from the count and the columns: 5 children in 3 columns give 2 rows. A
            // negative or zero count still gives at least 1.
            rows = (int)Math.Ceiling(Math.Max(1, count) / (double)Math.Max(1, columns));
        }

        // Both values are at least 1, so Uniform's division and remainder by columns never meet
        // zero.
        return (Math.Max(1, rows), Math.Max(1, columns));
    }

    /// <summary>The panel's own half of the contract, or null for a panel we don't know.</summary>
    private static DesignLayout? Layout(MarkupElement xaml)
    {
        // Padding is the default inset. When it is absent or unreadable, the inset is zero.
        var type = xaml.LocalName;
        var inset = Spacing(xaml["Padding"]) ?? new DesignSpacing(0, 0, 0, 0);
        switch (type)
        {

            case "Grid":
                // Row and column lengths come from the attribute form or from the element form,
                // through Definitions.
                return new DesignLayout(DesignLayoutKind.Grid) { Rows = Definitions(xaml, "Row"), Columns = Definitions(xaml, "Column") };
            case "UniformGrid":
                // Uses the same child source and count as Element and Uniform, so the equal-star
                // grid always has as many cells as the slots refer to.
                var (rows, columns) = UniformSize(xaml, XamlModel.DesignChildren(xaml).Count());
                return new DesignLayout(DesignLayoutKind.Grid) { Rows = Enumerable.Repeat(DesignGridLength.Star, rows).ToList(), Columns = Enumerable.Repeat(DesignGridLength.Star, columns).ToList() };
            case "StackPanel" or "VirtualizingStackPanel":
                // A stack is vertical unless Orientation is exactly "Horizontal". An unreadable
                // Spacing gives 0.
                return new DesignLayout(DesignLayoutKind.Stack)
                {
                    Horizontal = xaml["Orientation"] == "Horizontal",
                    Spacing = double.TryParse(xaml["Spacing"], NumberStyles.Float, CultureInfo.InvariantCulture, out var spacing) ? spacing : 0,
                };
            case "WrapPanel":
                // Unlike a stack, a wrap panel is horizontal unless Orientation is exactly
                // "Vertical".
                return new DesignLayout(DesignLayoutKind.Wrap) { Horizontal = xaml["Orientation"] != "Vertical" };
            case "DockPanel":
                // Only an explicit "False" or "false" turns LastChildFill off; absent or other
                // values leave it on.
                return new DesignLayout(DesignLayoutKind.Dock) { LastChildFill = xaml["LastChildFill"] is not ("False" or "false") };
            case "Canvas":
                return new DesignLayout(DesignLayoutKind.Canvas);
            case "TabControl":
                return new DesignLayout(DesignLayoutKind.Tabs);
            // Menus, status bars and toolbars get no panel layout, so their items aren't arranged
            // here.
            case "Menu" or "StatusBar" or "ToolBar":
                return null;
            case "Border":
                // A Border insets its child by its thickness plus its padding: BorderThickness="1"
                // with Padding="4" gives 5 on every side.
                return new DesignLayout(DesignLayoutKind.Grid) { Inset = Add(Spacing(xaml["BorderThickness"]) ?? new DesignSpacing(0, 0, 0, 0), inset) };
            case "HeaderedContentControl" or "GroupBox":
                // A fixed frame inset, larger at the top, is added to any Padding.
                return new DesignLayout(DesignLayoutKind.Grid) { Inset = Add(new DesignSpacing(6, 20, 6, 6), inset) };
            case "Expander":
                // Only the top is inset, plus any Padding.
                return new DesignLayout(DesignLayoutKind.Grid) { Inset = Add(new DesignSpacing(0, 26, 0, 0), inset) };
            case "SplitButton" or "Button" or "RepeatButton" or "ToggleButton" or "DropDownButton":
                // Buttons add 1 on each side to their Padding. Without Padding they use 6,2,6,2
                // instead of zero, so the total inset is 7,3,7,3.
                return new DesignLayout(DesignLayoutKind.Grid) { Inset = Add(new DesignSpacing(1, 1, 1, 1), Spacing(xaml["Padding"]) ?? new DesignSpacing(6, 2, 6, 2)) };
            case "Panel" or "RelativePanel":
                return new DesignLayout(DesignLayoutKind.Grid) { Inset = inset };
            default:
                // Known content holders, and the root (which has no parent), lay their content out
                // as one grid cell.
                if (XamlModel.ContentHolders.Contains(type) || xaml.Parent is null)
                {
                    return new DesignLayout(DesignLayoutKind.Grid) { Inset = inset };
                }

                // A custom control may hold its content directly rather than in a
                // ContentControl, so a container of ours is treated as content.
                return xaml.Prefix.Length > 0 && xaml.Elements.Any()
                    ? new DesignLayout(DesignLayoutKind.Grid) { Inset = inset }
                    : null;
        }
    }

    /// <summary>
    /// Sums the two spacings side by side.
    /// </summary>
    private static DesignSpacing Add(DesignSpacing a, DesignSpacing b) =>
        new(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

    /// <summary>Rows from Grid.RowDefinitions, or each RowDefinition, holding *, Auto or a length.</summary>
    private static IReadOnlyList<DesignGridLength> Definitions(MarkupElement grid, string which)
    {
        // The compact attribute form: RowDefinitions="Auto,*,40" splits on commas and spaces into
        // Auto, one star and 40 pixels. Empty parts are dropped.
        if (grid[which + "Definitions"] is { } list)
        {
            return list.Split(',', ' ').Where(part => part.Length > 0).Select(GridLength).ToList();
        }

        // Otherwise the property-element form is read. A definition without Height or Width counts
        // as "*". With neither form, the list is empty.
        var element = grid.Children.FirstOrDefault(child => child.LocalName == "Grid." + which + "Definitions");
        return element is null
            ? Array.Empty<DesignGridLength>()
            : element.Children.Where(definition => definition.LocalName == which + "Definition")
                .Select(definition => GridLength(definition[which == "Row" ? "Height" : "Width"] ?? "*")).ToList();
    }

    /// <summary>“*”, “2*”, “Auto” or a number of device units.</summary>
    internal static DesignGridLength GridLength(string text)
    {
        // "Auto" is matched in any letter case and gets a value of 1.
        text = text.Trim();
        if (string.Equals(text, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            return new DesignGridLength(1, DesignGridUnit.Auto);
        }

        // "2*" gives 2 stars. A bare "*" leaves an empty number, which fails to parse and gives 1
        // star.
        if (text.EndsWith('*'))
        {
            return new DesignGridLength(double.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var stars) ? stars : 1, DesignGridUnit.Star);
        }

        // A plain number is a pixel length. Anything unreadable falls back to a star.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? new DesignGridLength(value, DesignGridUnit.Pixel)
            : DesignGridLength.Star;
    }

    /// <summary>Where the parent puts this element. Null margins and sizes read as auto.</summary>
    internal static DesignSlot Slot(MarkupElement xaml) => new()
    {
        Margin = Spacing(xaml["Margin"]) ?? new DesignSpacing(0, 0, 0, 0),
        Width = Number(xaml["Width"]),
        Height = Number(xaml["Height"]),
        HorizontalAlignment = Alignment(xaml["HorizontalAlignment"]),
        VerticalAlignment = Alignment(xaml["VerticalAlignment"]),
        Row = Int(xaml["Grid.Row"], 0),
        Column = Int(xaml["Grid.Column"], 0),
        RowSpan = Int(xaml["Grid.RowSpan"], 1),
        ColumnSpan = Int(xaml["Grid.ColumnSpan"], 1),
        Dock = Enum.TryParse<DesignDock>(xaml["DockPanel.Dock"], out var dock) ? dock : DesignDock.Left,
        Left = Number(xaml["Canvas.Left"]),
        Top = Number(xaml["Canvas.Top"]),
    };

    /// <summary>“4”, “1,2” or “1,2,3,4” - WPF's Thickness.</summary>
    internal static DesignSpacing? Spacing(string? text)
    {
        // An absent value is null, which callers read as "no spacing given".
        if (text is null)
        {
            return null;
        }

        // Commas and spaces both separate values, so "1, 2" and "1 2" read the same.
        var parts = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var values = new double[parts.Length];
        for (var index = 0; index < parts.Length; index++)
        {
            // A single unreadable part rejects the whole thickness.
            if (!double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out values[index]))
            {
                return null;
            }
        }

        // Two values mean horizontal then vertical, so "1,2" gives left 1, top 2, right 1, bottom
        // 2. Zero, three, or more than four values give null.
        return values.Length switch
        {
            1 => new DesignSpacing(values[0], values[0], values[0], values[0]),
            2 => new DesignSpacing(values[0], values[1], values[0], values[1]),
            4 => new DesignSpacing(values[0], values[1], values[2], values[3]),
            _ => null,
        };
    }

    // ================================================================== values

    /// <summary>A value, read as the property says it means so it reads as what it is.</summary>
    internal static DesignValue Value(string property, string text)
    {
        // A markup extension such as "{Binding Name}" stays opaque text. The "{}" escape falls
        // through to the ordinary rules.
        if (text.StartsWith('{') && !text.StartsWith("{}", StringComparison.Ordinal))
        {
            return new DesignOpaque(text);
        }

        // Colour is chosen by the property name's ending. A value that isn't a readable colour,
        // such as a resource key, falls through to the later rules. Source keeps the original
        // spelling so it can be written back.
        if (ColorProperty.IsMatch(property) && Color(text) is { } color)
        {
            return color with { Source = text };
        }

        // Margin, Padding and BorderThickness become spacings only when the text parses; otherwise
        // they fall through.
        if (Thicknesses.Contains(property) && Spacing(text) is { } thickness)
        {
            return thickness with { Source = text };
        }

        // Text properties stay text even when they look like numbers or booleans, so Content="42"
        // is the string "42".
        if (TextProperties.Contains(property))
        {
            return new DesignText(text) { Source = text };
        }

        if (Enumerations.Contains(property))
        {
            return new DesignEnum(text) { Source = text };
        }

        // Only these four spellings are booleans; "TRUE" ends up as text.
        if (text is "True" or "False" or "true" or "false")
        {
            return new DesignBool(text is "True" or "true") { Source = text };
        }

        // The last resort: Opacity="0.5" becomes a number, while Width="Auto" stays text.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            ? new DesignNumber(number) { Source = text }
            : new DesignText(text) { Source = text };
    }

    /// <summary>“#RRGGBB”, “#AARRGGBB” or a named colour.</summary>
    internal static DesignColor? Color(string text)
    {
        // Hex is read as ARGB. Any length other than 3, 4, 6 or 8 digits after expansion gives
        // null.
        if (text.StartsWith('#'))
        {
            var hex = text[1..];
            if (hex.Length is 3 or 4)
            {
                // Short forms double each digit: "#F80" becomes "FF8800", and "#8F80" becomes
                // "88FF8800".
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            }

            if (hex.Length == 6)
            {
                // Six digits get a fully opaque alpha.
                hex = "FF" + hex;
            }

            // The shifts take alpha, red, green and blue from the high byte down: "#80FF0000"
            // gives A 0x80, R 0xFF, G 0, B 0. A hex colour has no name.
            return hex.Length == 8 && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)
                ? new DesignColor((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value, null)
                : null;
        }

        // Any other text is looked up as a System.Drawing colour name. IsKnownColor is false for
        // names it doesn't know, so those give null.
        var named = System.Drawing.Color.FromName(text);
        return named.IsKnownColor ? new DesignColor(named.A, named.R, named.G, named.B, named.Name) : null;
    }

    // ================================================================== editing

    public string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits) =>
        XamlWriter.Apply(this, text, edits);

    /// <summary>“&lt;Button&gt;” wants “#Button”; a library's “p:ColorPicker” wants the part after the prefix.</summary>
    public string NameStem(string designFile, string type)
    {
        // Only the part after the last colon is kept: "p:ColorPicker" gives "#ColorPicker" and
        // "Button" gives "#Button".
        var colon = type.Split(':');
        return "#" + colon[^1];
    }

    /// <summary>
    /// Looks the type up by its local name. Unknown types get no default and only the dialect's
    /// common events.
    /// </summary>
    internal (string Default, IReadOnlyList<(string Name, string Args)> Events) EventsOf(string type)
    {
        var (defaultEvent, events) = TypeEvents.GetValueOrDefault(type.Split(':')[^1], (null, Array.Empty<(string, string)>()));
        // On Avalonia, a TreeView uses SelectionChanged in place of the table's
        // SelectedItemChanged.
        if (Dialect == XamlDialect.Avalonia && type == "TreeView")
        {
            events = new[] { ("SelectionChanged", "SelectionChangedEventArgs") };
            defaultEvent = "SelectionChanged";
        }

        // DistinctBy keeps the first occurrence, so a type's own entry and its argument type win
        // over a common event of the same name. The list is sorted by ordinal name.
        var all = events.Concat(Dialect.CommonEvents).DistinctBy(e => e.Name).OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
        return (defaultEvent, all);
    }

    public IReadOnlyList<DesignEventInfo> Events(DesignElement element)
    {
        // Each event is marked as the default or not by comparing its name with the default.
        var (defaultEvent, events) = EventsOf(element.Type);
        return events.Select(e => new DesignEventInfo(e.Name, e.Name == defaultEvent)).ToList();
    }

    /// <summary>
    /// Unreadable XAML gives an empty list instead of an error.
    /// </summary>
    public IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string codeText)
    {
        XamlModel model;
        try { model = new XamlModel(designText); }
        catch (MarkupSyntaxException) { return Array.Empty<DesignHandler>(); }

        var result = new List<DesignHandler>();
        foreach (var (id, xaml) in model.ById)
        {
            // Only the events this element has - an arbitrary attribute is a
            // dependency property setting, not a method.
            var events = EventsOf(xaml.Prefix == "" ? xaml.LocalName : xaml.Name).Events.Select(e => e.Name).ToHashSet(StringComparer.Ordinal);
            // The attribute's value is the handler's method name.
            result.AddRange(xaml.Attributes.Where(a => events.Contains(a.Name)).Select(a =>
                new DesignHandler(id, a.Name, a.Value)));
        }

        return result;
    }

    public DesignHandlerChange SetHandler(string designFile, string designText, string codeText, string elementId, string eventName, string method)
    {
        // Unlike Handlers, a parse failure isn't caught here and reaches the caller.
        var model = new XamlModel(designText);
        var xaml = model.Find(elementId) ?? throw new DesignEditException("There's no " + elementId + " here.");
        // An empty or null method removes the event attribute; anything else sets it to the method
        // name.
        DesignEdit edit = string.IsNullOrEmpty(method)
            ? new ResetPropertyEdit(elementId, eventName)
            : new SetPropertyEdit(elementId, eventName, new DesignText(method));
        designText = XamlWriter.Apply(this, designText, [edit]);
        // Removing a handler leaves the code-behind untouched and reports no line.
        if (string.IsNullOrEmpty(method))
        {
            return new DesignHandlerChange(designText, codeText, null);
        }

        var className = model.ClassName ?? throw new DesignEditException("This XAML has no x:Class, so it has no code-behind for handlers.");
        // An event missing from the list gives a default tuple with null Args, so
        // "RoutedEventArgs" is used.
        var args = EventsOf(xaml.Prefix == "" ? xaml.LocalName : xaml.Name).Events.FirstOrDefault(e => e.Name == eventName).Args ?? "RoutedEventArgs";
        // The code-behind's language follows its file; without one it is looked
        // at, and a Visual Basic partial class on its own is recognised by the
        // “End Class” its methods end with.
        var file = FindCodeFile(designFile);
        // Without a code file, text with a line starting "End Class" is taken as Visual Basic;
        // anything else is taken as C#.
        FormLanguage language = file is null
            ? Regex.IsMatch(codeText, @"^\s*End Class\b", RegexOptions.Multiline | RegexOptions.IgnoreCase)
                ? VisualBasicForms.Instance
                : CSharpForms.Instance
            : FormLanguage.For(file);
        // Dialect.Args maps the short argument name to its full name, falling back to the name
        // itself. ArgsName then shortens it where the code-behind already imports the namespace.
        var (code, line) = language.EnsureMethod(codeText, className, method, ArgsName(Dialect.Args.GetValueOrDefault(args, args), codeText, language), null);
        return new DesignHandlerChange(designText, code, line);
    }

    /// <summary>How the delegate's second parameter is spelled in this document's own language.</summary>
    private string ArgsName(string args, string codeText, FormLanguage language)
    {
        // Any generic part is set aside so that the namespace is taken from the type name alone.
        var generics = args.IndexOf('<');
        var full = generics < 0 ? args : args[..generics];
        var declaringNamespace = full[..full.LastIndexOf('.')];
        // The namespace is dropped when it is System or is already imported:
        // "System.Windows.RoutedEventArgs" becomes "RoutedEventArgs" when "using System.Windows;"
        // is present. Visual Basic also counts the dialect's project-level imports.
        var qualified = declaringNamespace is "System" ||
                        codeText.Contains("using " + declaringNamespace + ";", StringComparison.Ordinal) ||
                        codeText.Contains("Imports " + declaringNamespace, StringComparison.Ordinal) ||
                        (language is VisualBasicForms && Dialect.VisualBasicImports.Contains(declaringNamespace))
            ? args[(declaringNamespace.Length + 1)..]
            : args;
        // Visual Basic writes generics with "Of": "EventHandler<T>" becomes "EventHandler(Of T)".
        return language is VisualBasicForms ? qualified.Replace("<", "(Of ").Replace(">", ")") : qualified;
    }

    // ================================================================== toolbox

    private static readonly Dictionary<string, DesignControlKind> Kinds = new(StringComparer.Ordinal)
    {
        ["Window"] = DesignControlKind.Window,
        ["UserControl"] = DesignControlKind.Container,
        ["Page"] = DesignControlKind.Container,
        ["Grid"] = DesignControlKind.Container,
        ["StackPanel"] = DesignControlKind.Container,
        ["VirtualizingStackPanel"] = DesignControlKind.Container,
        ["DockPanel"] = DesignControlKind.Container,
        ["WrapPanel"] = DesignControlKind.Container,
        ["Canvas"] = DesignControlKind.Container,
        ["UniformGrid"] = DesignControlKind.Container,
        ["RelativePanel"] = DesignControlKind.Container,
        ["Panel"] = DesignControlKind.Container,
        ["Border"] = DesignControlKind.Container,
        ["ScrollViewer"] = DesignControlKind.Container,
        ["Viewbox"] = DesignControlKind.Container,
        ["ContentControl"] = DesignControlKind.Container,
        ["GroupBox"] = DesignControlKind.GroupBox,
        ["Expander"] = DesignControlKind.GroupBox,
        ["HeaderedContentControl"] = DesignControlKind.GroupBox,
        ["TabControl"] = DesignControlKind.TabControl,
        ["TabItem"] = DesignControlKind.TabPage,
        ["Button"] = DesignControlKind.Button,
        ["RepeatButton"] = DesignControlKind.Button,
        ["ToggleButton"] = DesignControlKind.Button,
        ["SplitButton"] = DesignControlKind.Button,
        ["DropDownButton"] = DesignControlKind.Button,
        ["Label"] = DesignControlKind.Label,
        ["TextBlock"] = DesignControlKind.Label,
        ["SelectableTextBlock"] = DesignControlKind.Label,
        ["HyperlinkButton"] = DesignControlKind.LinkLabel,
        ["TextBox"] = DesignControlKind.TextBox,
        ["PasswordBox"] = DesignControlKind.TextBox,
        ["RichTextBox"] = DesignControlKind.TextBox,
        ["AutoCompleteBox"] = DesignControlKind.TextBox,
        ["MaskedTextBox"] = DesignControlKind.TextBox,
        ["NumericUpDown"] = DesignControlKind.NumericUpDown,
        ["CheckBox"] = DesignControlKind.CheckBox,
        ["RadioButton"] = DesignControlKind.RadioButton,
        ["ComboBox"] = DesignControlKind.ComboBox,
        ["ListBox"] = DesignControlKind.ListBox,
        ["ListView"] = DesignControlKind.ListView,
        ["TreeView"] = DesignControlKind.TreeView,
        ["DataGrid"] = DesignControlKind.DataGrid,
        ["Image"] = DesignControlKind.Image,
        ["ProgressBar"] = DesignControlKind.ProgressBar,
        ["Slider"] = DesignControlKind.Trackbar,
        ["DatePicker"] = DesignControlKind.DatePicker,
        ["CalendarDatePicker"] = DesignControlKind.DatePicker,
        ["Calendar"] = DesignControlKind.DatePicker,
        ["TimePicker"] = DesignControlKind.DatePicker,
        ["Menu"] = DesignControlKind.MenuStrip,
        ["MenuItem"] = DesignControlKind.ToolStripMenuItem,
        ["ToolBar"] = DesignControlKind.ToolStrip,
        ["StatusBar"] = DesignControlKind.StatusStrip,
        ["StatusBarItem"] = DesignControlKind.ToolStripMenuItem,
        ["ScrollBar"] = DesignControlKind.ScrollBar,
        ["GridSplitter"] = DesignControlKind.Splitter,
    };

    /// <summary>
    /// Matched against the end of a property name, case-sensitively, so SelectionBrush and
    /// BorderBrush count as colours.
    /// </summary>
    private static readonly Regex ColorProperty = new(@"(Background|Foreground|BorderBrush|Fill|Stroke|Color|Brush)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The properties whose values are read as thicknesses by Spacing.
    /// </summary>
    private static readonly HashSet<string> Thicknesses = new(StringComparer.Ordinal) { "Margin", "Padding", "BorderThickness" };
    /// <summary>
    /// Properties always kept as text, whatever their values look like.
    /// </summary>
    private static readonly HashSet<string> TextProperties = new(StringComparer.Ordinal)
    {
        "Content", "Text", "Header", "Title", "ToolTip", "ToolTip.Tip", "Tag", "Watermark",
    };
    /// <summary>
    /// Properties whose values are kept as enumeration names rather than free text.
    /// </summary>
    private static readonly HashSet<string> Enumerations = new(StringComparer.Ordinal)
    {
        "HorizontalAlignment", "VerticalAlignment", "HorizontalContentAlignment", "VerticalContentAlignment",
        "Orientation", "DockPanel.Dock", "Visibility", "TextWrapping", "TextAlignment", "TextTrimming",
        "FontWeight", "FontStyle", "SelectionMode", "Stretch", "WindowStartupLocation", "ResizeMode",
        "SizeToContent", "WindowState", "FlowDirection", "ScrollViewer.HorizontalScrollBarVisibility",
        "ScrollViewer.VerticalScrollBarVisibility", "HorizontalScrollBarVisibility", "VerticalScrollBarVisibility",
        "Dock", "Placement",
    };

    /// <summary>The event an element takes - its delegate's second argument - and the ones worth editing.</summary>
    private static readonly Dictionary<string, (string? Default, (string Name, string Args)[] Events)> TypeEvents = new(StringComparer.Ordinal)
    {
        ["Window"] = ("Loaded", [("Closing", "ClosingEventArgs"), ("Closed", "EventArgs"), ("Activated", "EventArgs"), ("Deactivated", "EventArgs")]),
        ["UserControl"] = ("Loaded", []),
        ["Page"] = ("Loaded", []),
        ["Button"] = ("Click", [("Click", "RoutedEventArgs")]),
        ["RepeatButton"] = ("Click", [("Click", "RoutedEventArgs")]),
        ["HyperlinkButton"] = ("Click", [("Click", "RoutedEventArgs")]),
        ["SplitButton"] = ("Click", [("Click", "RoutedEventArgs")]),
        ["ToggleButton"] = ("Checked", [("Checked", "RoutedEventArgs"), ("Unchecked", "RoutedEventArgs"), ("Click", "RoutedEventArgs")]),
        ["CheckBox"] = ("Checked", [("Checked", "RoutedEventArgs"), ("Unchecked", "RoutedEventArgs"), ("Click", "RoutedEventArgs")]),
        ["RadioButton"] = ("Checked", [("Checked", "RoutedEventArgs"), ("Unchecked", "RoutedEventArgs"), ("Click", "RoutedEventArgs")]),
        ["TextBox"] = ("TextChanged", [("TextChanged", "TextChangedEventArgs")]),
        ["ComboBox"] = ("SelectionChanged", [("SelectionChanged", "SelectionChangedEventArgs")]),
        ["ListBox"] = ("SelectionChanged", [("SelectionChanged", "SelectionChangedEventArgs")]),
        ["ListView"] = ("SelectionChanged", [("SelectionChanged", "SelectionChangedEventArgs")]),
        ["TabControl"] = ("SelectionChanged", [("SelectionChanged", "SelectionChangedEventArgs")]),
        ["DataGrid"] = ("SelectionChanged", [("SelectionChanged", "SelectionChangedEventArgs")]),
        ["TreeView"] = ("SelectedItemChanged", [("SelectedItemChanged", "SelectedItemChangedEventArgs")]),
        ["Slider"] = ("ValueChanged", [("ValueChanged", "ValueChangedEventArgs")]),
        ["ScrollBar"] = ("ValueChanged", [("ValueChanged", "ValueChangedEventArgs")]),
        ["ProgressBar"] = (null, [("ValueChanged", "ValueChangedEventArgs")]),
        ["DatePicker"] = ("SelectedDateChanged", [("SelectedDateChanged", "SelectedDateChangedEventArgs")]),
        ["CalendarDatePicker"] = ("SelectedDateChanged", [("SelectedDateChanged", "SelectedDateChangedEventArgs")]),
        ["MenuItem"] = ("Click", [("Click", "RoutedEventArgs")]),
        ["Expander"] = ("Expanded", [("Expanded", "RoutedEventArgs"), ("Collapsed", "RoutedEventArgs")]),
    };

    /// <summary>
    /// Null for an absent, unreadable or NaN value, so Width="Auto" and Width="NaN" both leave a
    /// slot's size unset.
    /// </summary>
    internal static double? Number(string? text) =>
        text is not null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && !double.IsNaN(value)
            ? value
            : null;

    /// <summary>
    /// Absent or unreadable text gives the fallback, such as a span of 1 or a row of 0.
    /// </summary>
    internal static int Int(string? text, int fallback) =>
        text is not null && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Left and Top share Start, and Right and Bottom share End. Absent or unknown values stretch.
    /// </summary>
    internal static DesignAlignment Alignment(string? text) => text switch
    {
        "Left" or "Top" => DesignAlignment.Start,
        "Center" => DesignAlignment.Center,
        "Right" or "Bottom" => DesignAlignment.End,
        _ => DesignAlignment.Stretch,
    };

    /// <summary>
    /// Cache for Toolbox. It is filled on first use and kept for the instance's lifetime.
    /// </summary>
    private IReadOnlyList<DesignToolboxItem>? _toolbox;

    /// <summary>
    /// BuildToolbox runs only on the first read; later reads return the same list.
    /// </summary>
    public IReadOnlyList<DesignToolboxItem> Toolbox => _toolbox ??= BuildToolbox();

    /// <summary>
    /// Virtual so that a dialect can extend or replace the items. The TabControl comes with two
    /// TabItem children already inside it.
    /// </summary>
    protected virtual IReadOnlyList<DesignToolboxItem> BuildToolbox() =>
    [
        Item("Button", "Common Controls", 75, 20, ("Content", new DesignText("Button"))),
        Item("CheckBox", "Common Controls", 0, 0, ("Content", new DesignText("CheckBox"))),
        Item("ComboBox", "Common Controls", 120, 22),
        Item("DatePicker", "Common Controls", 120, 24),
        Item("Image", "Common Controls", 100, 100),
        Item("Label", "Common Controls", 0, 0, ("Content", new DesignText("Label"))),
        Item("ListBox", "Common Controls", 100, 100),
        Item("ProgressBar", "Common Controls", 100, 10),
        Item("RadioButton", "Common Controls", 0, 0, ("Content", new DesignText("RadioButton"))),
        Item("Slider", "Common Controls", 120, 20),
        Item("TextBlock", "Common Controls", 0, 0, ("Text", new DesignText("TextBlock")), ("TextWrapping", new DesignEnum("Wrap"))),
        Item("TextBox", "Common Controls", 120, 23, ("Text", new DesignText("TextBox")), ("TextWrapping", new DesignEnum("Wrap"))),
        Item("TreeView", "Common Controls", 100, 100),
        Item("Border", "Containers", 100, 100, ("BorderBrush", new DesignColor(255, 0, 0, 0, "Black")), ("BorderThickness", new DesignSpacing(1, 1, 1, 1))),
        Item("Canvas", "Containers", 100, 100),
        Item("DockPanel", "Containers", 100, 100),
        Item("Expander", "Containers", 100, 100, ("Header", new DesignText("Expander"))),
        Item("Grid", "Containers", 100, 100),
        Item("ScrollViewer", "Containers", 100, 100),
        Item("StackPanel", "Containers", 100, 100),
        Item("TabControl", "Containers", 120, 100) with
        {
            Children = [Item("TabItem", "Containers", 0, 0, ("Header", new DesignText("TabItem"))), Item("TabItem", "Containers", 0, 0, ("Header", new DesignText("TabItem")))],
        },
        Item("WrapPanel", "Containers", 100, 100),
        Item("Menu", "Menus & Toolbars", 100, 20),
    ];

    /// <summary>
    /// Both the name and the type are the element type. A type missing from Kinds gets
    /// Unrecognized. A repeated property name would make ToDictionary throw.
    /// </summary>
    internal static DesignToolboxItem Item(string type, string category, double width, double height, params (string Name, DesignValue Value)[] properties) =>
        new(type, type, Kinds.GetValueOrDefault(type, DesignControlKind.Unrecognized), category, new DesignSize(width, height))
        {
            Properties = properties.ToDictionary(p => p.Name, p => p.Value),
        };
}
