using System.Globalization;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The Swing framework: reads NetBeans' .form files into a design, hands the
/// edits to the writer together with the class's java source, and lists the
/// beans' events and the toolbox. MIDP forms are left to their own view.
/// </summary>
internal sealed class SwingDesign : IUiFramework
{
    /// <summary>
    /// Width of the middle track between a split pane's two halves, in pixels.
    /// </summary>
    private const double SplitDivider = 6;

    public string Id => "swing";

    public string DisplayName => "Swing";

    public bool CanEdit => true;

    /// <summary>
    /// Apply always throws, so edits reach the form only through ApplyWithCode.
    /// </summary>
    public bool EditsCode => true;

    #region Files

    /// <summary>The design comes from either of its two files, unless it is a MIDP form.</summary>
    public string? FindDesignFile(string path)
    {
        // The extension test ignores case, and a .java path points at the .form beside it.
        string? form =
            path.EndsWith(".form", StringComparison.OrdinalIgnoreCase) ? path :
            path.EndsWith(".java", StringComparison.OrdinalIgnoreCase) ? Path.ChangeExtension(path, ".form") : null;
        // A path that is neither .form nor .java, a missing .form, and a MIDP form all give no
        // design.
        return form is not null && File.Exists(form) && !MidpForm.IsMidpFormFile(form) ? form : null;
    }

    /// <summary>The design's java file, by NetBeans' own name for it.</summary>
    public string? FindCodeFile(string designFile)
    {
        // Without its .java file the design has no code file.
        string code = Path.ChangeExtension(designFile, ".java");
        return File.Exists(code) ? code : null;
    }

    /// <summary>The class a design file would declare - its own name.</summary>
    internal static string ClassOf(string designFile) => Path.GetFileNameWithoutExtension(designFile);

    #endregion

    #region Parsing

    /// <summary>Reads the form into a design. A form that cannot be read comes back
    /// as an empty frame, with the reason among its problems.</summary>
    public DesignDocument Parse(string designFile, string text)
    {
        var className = ClassOf(designFile);
        SwingForm form;
        try
        {
            form = new SwingForm(text, className);
        }
        catch (MarkupSyntaxException failure)
        {
            // An unreadable form still opens, as a 400 x 300 frame whose only content is the
            // problem text.
            return new DesignDocument(new DesignElement(className, "JFrame", DesignControlKind.Frame, new DesignRect(0, 0, 400, 300),
                new Dictionary<string, DesignValue>(), [])) { Problems = [$"The form can't be read: {failure.Message}"], Font = Font };
        }
        var problems = new List<string>();
        var children = Children(form, form.Root, problems).ToList();
        // The frame's menu bar is drawn as its first child, across the top.
        var top = 0d;
        if (form.MenuBar is { } bar)
        {
            // The menu bar has no container here, so it gets no slot and no layout bounds, only a
            // 22-pixel-high strip. Its width is filled in below when the frame has no layout.
            children.Insert(0, Element(form, bar, null, problems) with { Bounds = new DesignRect(0, 0, 0, 22) });
            top = 22;
        }
        // The size is needed before the layout test below, since the menu bar takes the frame's
        // width.
        var (width, height) = RootSize(form);
        var layout = Layout(form.Root);

        // Where the frame has no layout of its own, the other children move down below the menu bar,
        // which takes the frame's width; a layout makes room for it by its inset instead.
        if (top > 0 && layout is null)
            children = children.Select(c => c.Kind == DesignControlKind.MenuBar
                ? c with { Bounds = c.Bounds with { Width = width } }
                : c with { Bounds = c.Bounds with { Y = c.Bounds.Y + top } }).ToList();
        else if (top > 0 && layout is not null)
            layout = layout with { Inset = layout.Inset with { Top = layout.Inset.Top + top } };

        // The root's id is the class name, which IsRoot relies on.
        var root = new DesignElement(form.ClassName, form.RootType,
            form.RootType == "JPanel" ? DesignControlKind.Panel : DesignControlKind.Frame,
            new DesignRect(0, 0, width, height), Properties(form.Root), children) { Layout = layout, FirstChildOnTop = true };
        // The form's non-visual beans, bar the menu bar, are its components.
        var components = form.NonVisual.Where(c => c != form.MenuBar)
            .Select(c => new DesignElement(c["name"]!, SwingForm.SimpleType(c), DesignControlKind.Component,
                new DesignRect(0, 0, 0, 0), Properties(c), [])).ToList();
        return new DesignDocument(root) { Components = components, Problems = problems, Font = Font };
    }

    /// <summary>The root's size: a stored form size, less a frame's borders and title bar;
    /// else the designer's size; else the preferred size; else a default.</summary>
    private static (double Width, double Height) RootSize(SwingForm form)
    {
        var synthetic = form.Root.Children.FirstOrDefault(c => c.LocalName == "SyntheticProperties")?.Children ?? [];
        bool frame = form.RootType != "JPanel";
        if (SwingForm.SerializedDimension(synthetic.FirstOrDefault(p => p["name"] == "formSize")?["value"]) is (var stored, var storedHeight))
        {
            // A stored size of 416 x 339 gives a 400 x 300 frame. A stored size smaller than the
            // chrome is clamped to 1, and a panel keeps its stored size as is.
            var (w, h) = frame ? (Math.Max(1, stored - 16), Math.Max(1, storedHeight - 39)) : (stored, storedHeight);
            return (w, h);
        }
        if (SwingForm.SerializedDimension((form.Root.Children.FirstOrDefault(c => c.LocalName == "AuxValues")?.Children ?? [])
                .FirstOrDefault(p => p["name"] == "designerSize")?["value"]) is (var dw, var dh))
            return (dw, dh);
        // This falls back to the same 400 x 300 default as an unreadable form.
        return Properties(form.Root).GetValueOrDefault("preferredSize") is DesignSize size ? (size.Width, size.Height) : (400d, 300d);
    }

    /// <summary>The container's own kids, with the layout it gives each of them.</summary>
    private IEnumerable<DesignElement> Children(SwingForm form, MarkupElement container, List<string> problems)
    {
        var kids = SwingForm.Components(container).ToList();
        var manager = SwingForm.LayoutOf(container);
        var children = kids.Select(c => Element(form, c, container, problems)).ToList();
        switch (manager)
        {
            // A group layout's places come from its own description in the form.
            case "GroupLayout":
                // Component names must be unique within the container, since ToDictionary throws
                // on a repeated key.
                var placed = GroupLayout.Bounds(container.Children.First(c => c.LocalName == "Layout"),
                    kids.ToDictionary(c => c["name"]!, Intrinsic));
                // A child the group layout gives no place keeps its empty bounds.
                return children.Select(c => placed.TryGetValue(c.Id, out var bounds) ? c with { Bounds = bounds } : c);
            // BorderLayout is positional in the file: the centre is the leftover space, so it goes last.
            case "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout":
                // OrderBy is stable, so children of one group keep their file order. A child with
                // no slot sorts with the edges. The centre goes last so that LastChildFill hands
                // it the leftover space.
                return children.OrderBy(e => e.Slot is null ? 0 : Direction(form.ById[e.Id]) switch
                {
                    "North" or "First" or "South" or "Last" => 0,                        // the top and bottom edges first
                    "Center" => 2,
                    _ => 1,                                                              // left and right between the two
                });
            default:
                return children;
        }
    }

    /// <summary>A border layout child's constraint names the edge it docks to.</summary>
    private static string Direction(MarkupElement component) =>
        SwingForm.Constraint(component, "BorderConstraints")?["direction"] ?? "Center";

    /// <summary>One child, with its size and its slot in the layout that contains it.</summary>
    private DesignElement Element(SwingForm form, MarkupElement component, MarkupElement? container, List<string> problems)
    {
        var type = SwingForm.SimpleType(component);
        // A type not in Kinds is a plain component.
        var kind = Kinds.GetValueOrDefault(type, DesignControlKind.Component);
        var bounds = new DesignRect();
        DesignSlot? slot = null;
        var manager = container is null ? null : SwingForm.LayoutOf(container);
        var properties = Properties(component);
        MarkupElement? absolute = null, layered = null;

        // A tabbed pane, a split pane and a scroll pane place their children by a support layout
        // of their own: a tab has its title, a split's half its side.
        switch (container is null ? null : SwingForm.SimpleType(container))
        {
            case "JTabbedPane":
                kind = DesignControlKind.TabPage;
                // The tab title comes from the child's own constraint, not from its properties.
                properties["tabTitle"] = new DesignText(SwingForm.TabTitle(component));
                manager = "org.netbeans.modules.form.compat2.layouts.support.JTabbedPaneSupportLayout";
                break;
            case "JSplitPane":
                var side = SwingForm.Constraint(component, "JSplitPaneConstraints")?["position"];
                bool second = side is "right" or "bottom"; // == JSplitPane.RIGHT / BOTTOM
                // The split's halves go to tracks 0 and 2 of the grid Layout builds for it; track
                // 1 is the divider, SplitDivider pixels wide. A vertical split stacks them in
                // rows, any other in columns.
                slot = SwingForm.SplitsVertically(container!) ? new DesignSlot { Row = second ? 2 : 0 } : new DesignSlot { Column = second ? 2 : 0 };
                manager = "org.netbeans.modules.form.compat2.layouts.support.JSplitPaneSupportLayout";
                break;
            case "JScrollPane":
                manager = "org.netbeans.modules.form.compat2.layouts.support.JScrollPaneSupportLayout";
                break;
        }
        // A button that can join a group always has the property, if only an empty one.
        if (InGroups.Contains(type))
            properties.TryAdd("buttonGroup", new DesignReference(""));
        switch (manager)
        {
            case "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout":
                absolute = SwingForm.Constraint(component, "AbsoluteConstraints");
                var (width, height) = Intrinsic(component);
                // A missing, unparsable or negative position falls back to 0, and a size falls
                // back to the bean's intrinsic size.
                bounds = new DesignRect(Stored("x", 0), Stored("y", 0), Stored("width", width), Stored("height", height));
                break;
            case "org.netbeans.modules.form.compat2.layouts.support.JLayeredPaneSupportLayout":
                layered = SwingForm.Constraint(component, "JLayeredPaneConstraints");
                var (widthL, heightL) = Intrinsic(component);
                bounds = new DesignRect(StoredLayer("x", 0), StoredLayer("y", 0), StoredLayer("width", widthL), StoredLayer("height", heightL));
                break;
            case "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout":
                // Center, West and any unknown direction all dock left. Center is ordered last by
                // Children, and LastChildFill then makes it fill the remaining space.
                slot = new DesignSlot { Dock = Direction(component) switch
                {
                    "North" or "First" => DesignDock.Top, "South" or "Last" => DesignDock.Bottom,
                    "East" or "After" => DesignDock.Right, _ => DesignDock.Left,
                } };
                break;
            case "org.netbeans.modules.form.compat2.layouts.DesignGridLayout":
                // The child's position among its container's components fixes its grid cell,
                // filled row by row.
                var index = SwingForm.Components(container!).ToList().IndexOf(component);
                var (rows, columns) = GridSize(container!);
                int across = LayoutProperty(container!, "vgap", 0) > 0 ? 2 : 1, down = LayoutProperty(container!, "hgap", 0) > 0 ? 2 : 1;
                // With a gap each grid track after the first is preceded by a pixel gap track (see
                // Cells), so a child's row and column are doubled. With 3 columns, a vgap of 4 and
                // no hgap, child 5 sits at row 1*2 = 2, column 2.
                slot = new DesignSlot { Row = index / Math.Max(1, (int)columns) * across, Column = index % Math.Max(1, (int)columns) * down };
                break;
            // A null manager means the container declares no layout; a child gets a slot only
            // where Layout gives the container one.
            case "org.netbeans.modules.form.compat2.layouts.DesignFlowLayout" or "org.netbeans.modules.form.compat2.layouts.DesignBoxLayout" or null:
                // A flowing or stacking layout gives each child its own size.
                if (container is not null && Layout(container) is not null)
                {
                    var (width1, height1) = Intrinsic(component);
                    // A box layout never wraps. A flow layout centres its children vertically in
                    // the line, while a stacking one aligns them to the top.
                    bool wraps = manager != "org.netbeans.modules.form.compat2.layouts.DesignBoxLayout" && Layout(container) is { Kind: DesignLayoutKind.Wrap };
                    slot = new DesignSlot { Width = width1, Height = height1,
                        HorizontalAlignment = DesignAlignment.Start,
                        VerticalAlignment = wraps ? DesignAlignment.Center : DesignAlignment.Start };
                }
                break;
        }
        // A container's and a menu's children are its own - a menu's placed by no layout - and a
        // list's or a table's declared model takes their place.
        var childrenOfComponent = component.LocalName is "Container" or "Menu"
            ? Children(form, component, problems).ToList()
            : [];
        // A menu's items are rebuilt without a container, so they get no slot and no layout
        // bounds.
        if (component.LocalName == "Menu")
            childrenOfComponent = SwingForm.Components(component).Select(c => Element(form, c, null, problems)).ToList();
        // A declared table or list model replaces any children read above.
        if (ModelItems(component) is { } items)
            childrenOfComponent = items.ToList();

        var element = new DesignElement(component["name"]!, type, kind, bounds, properties, childrenOfComponent)
        { Layout = component.LocalName is "Container" ? Layout(component) : null, Slot = slot, FirstChildOnTop = true };
        return element;

        // An absolute or a layered constraint's value, where it gives one that is not negative.
        double Stored(string name, double fallback) =>
            double.TryParse(absolute?[name], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;

        double StoredLayer(string name, double fallback) =>
            double.TryParse(layered?[name], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;
    }


    /// <summary>A layout property's value, or its fallback.</summary>
    private static double LayoutProperty(MarkupElement container, string name, double fallback) =>
        container.Children.FirstOrDefault(c => c.LocalName == "Layout")?.Children
            .FirstOrDefault(p => p["name"] == name)?["value"] is { } text
        && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;



    /// <summary>A table's declared model columns, or a list's declared strings, as the
    /// component's children.</summary>
    private static IEnumerable<DesignElement>? ModelItems(MarkupElement component)
    {
        // The model's shape is the first child of the model property.
        var value = component.Children.FirstOrDefault(c => c.LocalName == "Properties")?
            .Children.FirstOrDefault(p => p["name"] == "model")?.Children.FirstOrDefault();
        var id = component["name"]!;
        // Each entry, by one shape for both kinds: a <b>TableColumn</b> with the column's title
        // or a <b>ListItem</b> with the list's string.
        DesignElement Cell(string suffix, string text, string type, DesignSlot? slot) =>
            new($"{id}/{suffix}", type, type == "ListItem" ? DesignControlKind.ListItem : DesignControlKind.Column,
                default(DesignRect), new Dictionary<string, DesignValue> { ["text"] = new DesignText(text) }, [])
            { Slot = slot };
        // Only a JList's string array becomes children; a combo box's stays a property (see
        // Value). Cell ids are the component's name plus a suffix, such as "/column0" or "/item2".
        return value?.LocalName switch
        {
            "Table" => value.Children.Where(c => c.LocalName == "Column").Select((column, i) => Cell($"column{i}", column["title"] ?? "", "TableColumn",
                           new DesignSlot { HorizontalAlignment = DesignAlignment.Stretch })),
            "StringArray" when SwingForm.SimpleType(component) == "JList"
                => value.Children.Where(c => c.LocalName == "StringItem").Select((item, i) => Cell($"item{i}", item["value"] ?? "", "ListItem", null)),
            _ => null,
        };
    }

    /// <summary>A grid layout's rows and columns: what it declares, with a missing
    /// count worked out from its children.</summary>
    private static (double Rows, double Columns) GridSize(MarkupElement container)
    {
        double rows = LayoutProperty(container, "rows", 0), columns = LayoutProperty(container, "columns", 0);
        int count = SwingForm.Components(container).Count();
        // With no rows or columns declared and 5 children, columns = ceil(5 / 1) = 5 and rows =
        // ceil(5 / 5) = 1. With rows 2 and no columns, columns = ceil(5 / 2) = 3. An empty
        // container ends at 1 x 1 through the final clamp.
        if (columns <= 0) columns = Math.Ceiling(count / Math.Max(1, rows));
        if (rows <= 0) rows = Math.Ceiling(count / Math.Max(1, columns));
        return (Math.Max(1, rows), Math.Max(1, columns));
    }

    /// <summary>A grid's tracks: a star for each, with a pixel gap between them when there is one.</summary>
    internal static IReadOnlyList<DesignGridLength> GridTrackLengths(int count, double gap) =>
        [.. Enumerable.Range(0, count).SelectMany(i => i == 0 || gap <= 0 ? new[] { DesignGridLength.Star }
            : new[] { new DesignGridLength(gap, DesignGridUnit.Pixel), DesignGridLength.Star })];

    /// <summary>The layout a container declares, as the canvas lays it out; none where
    /// the children have places of their own.</summary>
    private static DesignLayout? Layout(MarkupElement container)
    {
        double Gap(string name, double fallback) => LayoutProperty(container, name, fallback);
        var manager = SwingForm.LayoutOf(container);
        var type = SwingForm.SimpleType(container);
        // For 3 tracks with a gap of 4 this gives star, 4px, star, 4px, star. A count of 0 gives
        // no tracks.
        DesignGridLength[] Cells(int count, double gap) =>
            Enumerable.Range(0, count).SelectMany(i => i == 0 || gap <= 0 ? new[] { DesignGridLength.Star }
                : new[] { new DesignGridLength(gap, DesignGridUnit.Pixel), DesignGridLength.Star }).ToArray();
        if (type == "JTabbedPane") return new DesignLayout(DesignLayoutKind.Tabs);
        if (type == "JScrollPane") return new DesignLayout(DesignLayoutKind.Grid) { Inset = new(1, 1, 1, 1) };
        if (type == "JSplitPane")
        {
            var at = Properties(container).GetValueOrDefault("dividerLocation") as DesignNumber;
            // A missing or non-positive divider location leaves the first side as a star track.
            var first = at is { Value: > 0 } ? new DesignGridLength(at.Value, DesignGridUnit.Pixel) : DesignGridLength.Star;
            // Without a divider location the first side shares the space; with one it has that width.
            IReadOnlyList<DesignGridLength> rest = [first, new DesignGridLength(SplitDivider, DesignGridUnit.Pixel), DesignGridLength.Star];
            return SwingForm.SplitsVertically(container) ? new(DesignLayoutKind.Grid) { Rows = rest } : new(DesignLayoutKind.Grid) { Columns = rest };
        }
        // A layered or desktop pane with no other layout has none, so its children keep their
        // stored constraint bounds.
        if (type is "JLayeredPane" or "JDesktopPane" && manager is null or "org.netbeans.modules.form.compat2.layouts.support.JLayeredPaneSupportLayout") return null;
        if (type == "JToolBar" && manager is null or "org.netbeans.modules.form.compat2.layouts.DesignBoxLayout")
        {
            var bar = new DesignLayout(DesignLayoutKind.Stack);
            // Only an orientation of 1 stacks vertically; a missing or any other value stays
            // horizontal.
            bar.Horizontal = Properties(container).GetValueOrDefault("orientation") is not DesignNumber { Value: 1 };
            return bar;
        }
        // A flow layout's gaps default to 5, and it uses them as its inset too. The border and
        // grid layouts default theirs to 0.
        var x = Gap("hgap", 5);
        var y = Gap("vgap", 5);
        // Flow alignment 0 or 3 leads and 2 or 4 trails; the default of 1, or any other value,
        // centres. A box layout whose axis is missing, 0 or 2 runs horizontally; any other axis
        // stacks vertically.
        return manager switch
        {
            "org.netbeans.modules.form.compat2.layouts.DesignAbsoluteLayout" or "GroupLayout" => null,
            "org.netbeans.modules.form.compat2.layouts.DesignBorderLayout" => new DesignLayout(DesignLayoutKind.Fill)
            {
                Spacing = Gap("hgap", 0), LineSpacing = Gap("vgap", 0),
                LastChildFill = SwingForm.Components(container).Any(c => Direction(c) == "Center"),
            },
            "org.netbeans.modules.form.compat2.layouts.DesignGridLayout" => new DesignLayout(DesignLayoutKind.Grid)
            {
                Rows = Cells((int)(GridSize(container).Rows), Gap("vgap", 0)),
                Columns = Cells((int)(GridSize(container).Columns), Gap("hgap", 0)),
            },
            "org.netbeans.modules.form.compat2.layouts.DesignBoxLayout" => new DesignLayout(DesignLayoutKind.Stack)
            { Horizontal = container.Children.First(c => c.LocalName == "Layout")
                .Children.FirstOrDefault(p => p["name"] == "axis")?["value"] is null or "0" or "2" },
            _ => Gap("alignment", 1) switch
            {
                0 or 3 => DesignAlignment.Start, 2 or 4 => DesignAlignment.End, _ => DesignAlignment.Center
            } is { } alignment
                ? new DesignLayout(DesignLayoutKind.Wrap) { Horizontal = true, Spacing = x, LineSpacing = y,
                    ContentAlignment = alignment, Inset = new(x, y, x, y) } : null,
        };
    }

    /// <summary>A component's own size: its declared preferred size, else a size by
    /// its kind.</summary>
    internal static (double Width, double Height) Intrinsic(MarkupElement component)
    {
        // What the bean declares comes first.
        if (Properties(component).GetValueOrDefault("preferredSize") is DesignSize states) return (states.Width, states.Height);
        var type = SwingForm.SimpleType(component);
        var label = Properties(component).GetValueOrDefault("text") as DesignText;
        // Text is reckoned at 7 pixels a character. A button reading "OK" comes to 14 + 32 = 46 by
        // 23.
        double textWidth = (label?.Value ?? "").Length * 7;
        // Else a size by the bean's kind, a labelled one's widened by its text.
        var (width, height) = Kinds.GetValueOrDefault(type, DesignControlKind.Component) switch
        {
            DesignControlKind.Button => (textWidth + 32, 23.0),
            DesignControlKind.Label => (Math.Max(textWidth, 1), 16.0),
            DesignControlKind.CheckBox or DesignControlKind.RadioButton => (textWidth + 25, 20.0),
            DesignControlKind.TextInput => (type is "JTextArea" or "JTextPane" or "JEditorPane" ? Math.Max(textWidth, 160.0) : Math.Max(textWidth + 10, 60.0), type is "JTextArea" or "JTextPane" or "JEditorPane" ? 80.0 : 22.0),
            DesignControlKind.SelectInput => (72.0, 22.0),
            DesignControlKind.Spinner => (60.0, 22.0),
            DesignControlKind.Progress or DesignControlKind.Slider => (146.0, 20.0),
            DesignControlKind.MenuBar => (100.0, 22.0),
            DesignControlKind.Divider => Properties(component).GetValueOrDefault("orientation") is DesignNumber { Value: 1 } ? (2.0, 20.0) : (100.0, 2.0),
            DesignControlKind.ScrollBar => Properties(component).GetValueOrDefault("orientation") is DesignNumber { Value: 0 } ? (100.0, 17.0) : (17.0, 100.0),
            _ => (100.0, 100.0),
        };
        // A bean of an unlisted kind is 100 x 100.
        return (width, height);
    }

    /// <summary>Properties a component's <b>Properties</b> section declares - the same
    /// shape as an XML form's ones.</summary>
    internal static Dictionary<string, DesignValue> Properties(MarkupElement component)
    {
        // A repeated property name keeps its last value.
        var states = new Dictionary<string, DesignValue>(StringComparer.Ordinal);
        foreach (var property in component.Children.FirstOrDefault(c => c.LocalName == "Properties")?.Children.Where(c => c.LocalName == "Property") ?? [])
            if (property["name"] is { } label) states[label] = Value(property);
        return states;
    }

    /// <summary>One declared property's value, by the property editors NetBeans
    /// registered for each kind - what it wrote back with.</summary>
    internal static DesignValue Value(MarkupElement property)
    {
        // A string with no value attribute, an unparsable number, or a colour or dimension of
        // another shape all fall through to an opaque value.
        string kind = property["type"] ?? "", text = property["value"];
        var child = property.Children.FirstOrDefault();
        return kind switch
        {
            "java.lang.String" when text is not null => new DesignText(text) { Source = text },
            "boolean" when text is "true" or "false" => new DesignBool(text == "true") { Source = text },
            "int" or "float" or "short" or "double" or "long" when double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) => new DesignNumber(number) { Source = text },
            "java.awt.Color" when child is { LocalName: "Color" } color && color["type"] == "rgb"
                => new DesignColor(255, (byte)ParseHexChannel(color["red"]), (byte)ParseHexChannel(color["green"]), (byte)ParseHexChannel(color["blue"]), null),
            "java.awt.Font" when child is { LocalName: "Font" } font
                => new DesignFont(font["name"] ?? "Dialog", ParseDoubleOrZero(font["size"]), ((int)ParseDoubleOrZero(font["style"]) & 1) != 0, ((int)ParseDoubleOrZero(font["style"]) & 2) != 0, false),
            "java.awt.Dimension" when child is { LocalName: "Dimension" } size
                && size["value"] is { } pair && pair.Trim('[', ']').Split(',') is { Length: 2 } dims
                => new DesignSize(ParseDoubleOrZero(dims[0].Trim()), ParseDoubleOrZero(dims[1].Trim())),
            // A ButtonGroup several buttons share, and a model a component reads back through.
            "javax.swing.ButtonGroup" when child is { LocalName: "ComponentRef" } component => new DesignReference(component["name"] ?? ""),
            "javax.swing.table.TableModel" when child is { LocalName: "Table" } table => TableModel(table),
            "javax.swing.ListModel" or "javax.swing.ComboBoxModel" when child is { LocalName: "StringArray" } items
                => new DesignItems([.. items.Children.Where(c => c.LocalName == "StringItem").Select(i => i["value"] ?? "")]),
            // A value of any other kind is kept opaque, by its text or else the property's name.
            _ => new DesignOpaque(text ?? property.Name),
        };
    }

    /// <summary>A hexadecimal colour channel, or 0.</summary>
    internal static double ParseHexChannel(string? text) =>
        int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>A number, or 0.</summary>
    internal static double ParseDoubleOrZero(string? text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>A table's data model the form's own designer wrote - its columns and rows.
    /// A cell the file declares no value for is <b>null</b>, which the designer reads back.</summary>
    private static DesignTableModel TableModel(MarkupElement table)
    {
        var columns = table.Children.Where(c => c.LocalName == "Column").ToList();
        // A missing, unparsable or negative row count gives no rows.
        int rows = int.TryParse(table["rowCount"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) ? Math.Max(0, count) : 0;
        // The literal text "null" is read as an absent cell, the same as a missing value.
        var cells = columns.Select(c => c.Children.Where(d => d.LocalName == "Data")
            .Select(d => d["value"] is { } value && value != "null" ? value : null).ToList()).ToList();
        // A column is editable unless it says "false", and its type defaults to java.lang.Object.
        var withColumns = columns.Select(c => new DesignTableColumn(c["title"] ?? "", c["type"] ?? "java.lang.Object", c["editable"] != "false")).ToList();
        // A column with fewer data than rows is padded with null, and data beyond the row count is
        // dropped.
        return new DesignTableModel(withColumns,
            [.. Enumerable.Range(0, rows).Select(IReadOnlyList<string?> (r) => [.. cells.Select(column => r < column.Count ? column[r] : null)])]);
    }

    #endregion

    #region Writing

    /// <summary>A Swing form is only edited together with its class's java source.</summary>
    public string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits) =>
        throw new DesignEditException("A Swing form's changes go into its class too.");

    public DesignTexts ApplyWithCode(string designFile, string designText, string codeText, IReadOnlyList<DesignEdit> edits) =>
        SwingWriter.Apply(ClassOf(designFile), designText, codeText, edits);

    #endregion

    #region Naming

    /// <summary>What NetBeans would call a new component of this type - the bean's
    /// simple name with its first letter in lower case.</summary>
    public string NameStem(string designFile, string type)
    {
        // "javax.swing.JButton" gives "jButton" and "ButtonGroup" gives "buttonGroup". The type
        // must not be empty.
        var name = type.Split('.')[^1];
        return name.Length > 1 && name[0] == 'J' && char.IsUpper(name[1]) ? "j" + name[1..] : char.ToLowerInvariant(name[0]) + name[1..];
    }

    #endregion

    #region Events

    /// <summary>An event a bean can have handled: the listener method's name, the
    /// listener interface, the adapter class where the listener has several methods,
    /// the event's type and the method that adds the listener.</summary>
    internal sealed record SwingEvent(string Name, string Listener, string? Adapter, string Args, string Add);

    /// <summary>
    /// Every bean has these events. Their listeners have several methods, so each names an adapter.
    /// </summary>
    private static readonly SwingEvent[] ComponentEvents =
    [
        new("mouseClicked", "java.awt.event.MouseListener", "java.awt.event.MouseAdapter", "java.awt.event.MouseEvent", "addMouseListener"),
        new("mousePressed", "java.awt.event.MouseListener", "java.awt.event.MouseAdapter", "java.awt.event.MouseEvent", "addMouseListener"),
        new("mouseReleased", "java.awt.event.MouseListener", "java.awt.event.MouseAdapter", "java.awt.event.MouseEvent", "addMouseListener"),
        new("mouseEntered", "java.awt.event.MouseListener", "java.awt.event.MouseAdapter", "java.awt.event.MouseEvent", "addMouseListener"),
        new("mouseExited", "java.awt.event.MouseListener", "java.awt.event.MouseAdapter", "java.awt.event.MouseEvent", "addMouseListener"),
        new("keyPressed", "java.awt.event.KeyListener", "java.awt.event.KeyAdapter", "java.awt.event.KeyEvent", "addKeyListener"),
        new("keyReleased", "java.awt.event.KeyListener", "java.awt.event.KeyAdapter", "java.awt.event.KeyEvent", "addKeyListener"),
        new("keyTyped", "java.awt.event.KeyListener", "java.awt.event.KeyAdapter", "java.awt.event.KeyEvent", "addKeyListener"),
        new("focusGained", "java.awt.event.FocusListener", "java.awt.event.FocusAdapter", "java.awt.event.FocusEvent", "addFocusListener"),
        new("focusLost", "java.awt.event.FocusListener", "java.awt.event.FocusAdapter", "java.awt.event.FocusEvent", "addFocusListener"),
    ];

    private static readonly SwingEvent ActionPerformed = new("actionPerformed", "java.awt.event.ActionListener", null, "java.awt.event.ActionEvent", "addActionListener");
    private static readonly SwingEvent StateChanged = new("stateChanged", "javax.swing.event.ChangeListener", null, "javax.swing.event.ChangeEvent", "addChangeListener");
    private static readonly SwingEvent ListValueChanged = new("valueChanged", "javax.swing.event.ListSelectionListener", null, "javax.swing.event.ListSelectionEvent", "addListSelectionListener");
    private static readonly SwingEvent TreeValueChanged = new("valueChanged", "javax.swing.event.TreeSelectionListener", null, "javax.swing.event.TreeSelectionEvent", "addTreeSelectionListener");
    private static readonly SwingEvent AdjustmentValueChanged = new("adjustmentValueChanged", "java.awt.event.AdjustmentListener", null, "java.awt.event.AdjustmentEvent", "addAdjustmentListener");
    private static readonly SwingEvent[] WindowEvents =
    [
        new("windowOpened", "java.awt.event.WindowListener", "java.awt.event.WindowAdapter", "java.awt.event.WindowEvent", "addWindowListener"),
        new("windowClosing", "java.awt.event.WindowListener", "java.awt.event.WindowAdapter", "java.awt.event.WindowEvent", "addWindowListener"),
        new("windowClosed", "java.awt.event.WindowListener", "java.awt.event.WindowAdapter", "java.awt.event.WindowEvent", "addWindowListener"),
    ];

    /// <summary>A bean's events and the one it has by default: a frame's opening, or the
    /// bean's own kind of change; a panel root and a bean of no such kind have none.</summary>
    internal static (IReadOnlyList<SwingEvent> Events, string? Default) EventsOf(string type, bool root)
    {
        // A frame root lists its window events before the component ones. A panel root has only
        // the component ones and no default event.
        if (root) return type == "JPanel" ? (ComponentEvents, (string?)null) : (WindowEvents.Concat(ComponentEvents).ToArray(), "windowOpened");
        return type switch
        {
            "JButton" or "JToggleButton" or "JCheckBox" or "JComboBox" or "JMenuItem" or "JRadioButton"
              or "JTextField" or "JPasswordField" or "JFormattedTextField" or "JMenu" => (new[] { ActionPerformed }.Concat(ComponentEvents).ToArray(), "actionPerformed"),
            "JSlider" or "JProgressBar" or "JSpinner" or "JTabbedPane"
                => (new[] { StateChanged }.Concat(ComponentEvents).ToArray(), "stateChanged"),
            "JList" => (new[] { ListValueChanged }.Concat(ComponentEvents).ToArray(), "valueChanged"),
            "JTree" => (new[] { TreeValueChanged }.Concat(ComponentEvents).ToArray(), "valueChanged"),
            "JScrollBar" => (new[] { AdjustmentValueChanged }.Concat(ComponentEvents).ToArray(), "adjustmentValueChanged"),
            _ => (ComponentEvents, null),
        };
    }

    /// <summary>The bean's event of this name, if it has one.</summary>
    internal static SwingEvent? EventOf(string type, bool root, string name) =>
        EventsOf(type, root).Events.FirstOrDefault(e => e.Name == name);

    /// <summary>
    /// The root element carries the class name as its id (see Parse). A panel root is of Panel
    /// kind, so only that upper-case id marks it as a root.
    /// </summary>
    private static bool IsRoot(DesignElement element) => element.Kind == DesignControlKind.Frame && element.Type != "JInternalFrame"
        || element.Id.Length > 0 && char.IsUpper(element.Id[0]);

    public IReadOnlyList<DesignEventInfo> Events(DesignElement element)
    {
        // Events are listed in ordinal name order, whatever order the tables give.
        var (events, defaultEvent) = EventsOf(element.Type, IsRoot(element));
        var names = new List<DesignEventInfo>([.. events
            .Select(e => new DesignEventInfo(e.Name, e.Name == defaultEvent)).OrderBy(e => e.Name, StringComparer.Ordinal)]);
        return names;
    }

    /// <summary>
    /// The root's handlers start with "form", as in formWindowOpened, and a bean's start with its
    /// id, as in jButton1ActionPerformed. The event name must not be empty.
    /// </summary>
    public string HandlerName(DesignElement element, string eventName) =>
        (IsRoot(element) ? "form" : element.Id) + char.ToUpperInvariant(eventName[0]) + eventName[1..];

    /// <summary>The handlers the form records for its beans' events; none for a form
    /// that cannot be read.</summary>
    public IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string codeText)
    {
        SwingForm form;
        // A form that can't be read yields no handlers rather than an error.
        try { form = new SwingForm(designText, ClassOf(designFile)); }
        catch (MarkupSyntaxException) { return []; }
        var list = new List<DesignHandler>();
        // Handlers are keyed by the bean's name. An entry lacking its event or its handler is
        // skipped.
        list.AddRange(form.ById.SelectMany(pair => (pair.Value.Children.FirstOrDefault(c => c.LocalName == "Events")?.Children ?? [])
            .Where(h => h.LocalName == "EventHandler" && h["event"] is not null && h["handler"] is not null)
            .Select(h => new DesignHandler(pair.Key, h["event"]!, h["handler"]!))));
        return list;
    }

    /// <summary>Sets a bean's handler through the writer, in the form and in its java
    /// source, with the line the writer reports.</summary>
    public DesignHandlerChange SetHandler(string designFile, string designText, string codeText, string elementId, string eventName, string method)
    {
        var (text, jave, line) = SwingWriter.SetHandler(ClassOf(designFile), designText, codeText, elementId, eventName, method);
        return new DesignHandlerChange(text, jave, line);
    }

    #endregion

    #region Toolbox

    /// <summary>
    /// A bean type not listed here is a plain component, both when parsed and in the toolbox.
    /// </summary>
    private static readonly Dictionary<string, DesignControlKind> Kinds = new(StringComparer.Ordinal)
    {
        ["JButton"] = DesignControlKind.Button,
        ["JToggleButton"] = DesignControlKind.Button,
        ["JLabel"] = DesignControlKind.Label,
        ["JTextField"] = DesignControlKind.TextInput,
        ["JPasswordField"] = DesignControlKind.TextInput,
        ["JFormattedTextField"] = DesignControlKind.TextInput,
        ["JTextArea"] = DesignControlKind.TextInput,
        ["JTextPane"] = DesignControlKind.TextInput,
        ["JEditorPane"] = DesignControlKind.TextInput,
        ["JCheckBox"] = DesignControlKind.CheckBox,
        ["JRadioButton"] = DesignControlKind.RadioButton,
        ["JComboBox"] = DesignControlKind.SelectInput,
        ["JList"] = DesignControlKind.List,
        ["JTable"] = DesignControlKind.Table,
        ["JTree"] = DesignControlKind.Tree,
        ["JProgressBar"] = DesignControlKind.Progress,
        ["JSlider"] = DesignControlKind.Slider,
        ["JSpinner"] = DesignControlKind.Spinner,
        ["JScrollBar"] = DesignControlKind.ScrollBar,
        ["JSeparator"] = DesignControlKind.Divider,
        ["JPanel"] = DesignControlKind.Panel,
        ["JScrollPane"] = DesignControlKind.Panel,
        ["JSplitPane"] = DesignControlKind.Panel,
        ["JLayeredPane"] = DesignControlKind.Panel,
        ["JDesktopPane"] = DesignControlKind.Panel,
        ["JInternalFrame"] = DesignControlKind.Frame,
        ["JTabbedPane"] = DesignControlKind.Tabs,
        ["JMenuBar"] = DesignControlKind.MenuBar,
        ["JMenu"] = DesignControlKind.MenuItem,
        ["JMenuItem"] = DesignControlKind.MenuItem,
        ["JToolBar"] = DesignControlKind.Panel,
    };

    /// <summary>
    /// Every document gets this font, including the one built for an unreadable form.
    /// </summary>
    private static readonly DesignFont Font = new("Segoe UI", 9, false, false, false);
    /// <summary>
    /// Each of these types always carries a buttonGroup property once parsed.
    /// </summary>
    internal static readonly HashSet<string> InGroups = new(StringComparer.Ordinal) { "JRadioButton", "JCheckBox", "JToggleButton" };

    public IReadOnlyList<DesignToolboxItem> Toolbox { get; } = BuildToolbox();

    private static IReadOnlyList<DesignToolboxItem> BuildToolbox()
    {
        // Each tab is a JPanel item made into a tab page carrying its title.
        DesignToolboxItem Tab(string title) => CreateToolboxItem("JPanel", "Swing Containers", 0, 0) with { Kind = DesignControlKind.TabPage, Properties = new Dictionary<string, DesignValue>() { ["tabTitle"] = new DesignText(title) } };
        // A split pane's two halves are both this plain JPanel item.
        var tab = CreateToolboxItem("JPanel", "Swing Containers", 0, 0);
        return
        [
            CreateToolboxItem("JLabel", "Swing Controls", 40, 16, text: true), CreateToolboxItem("JButton", "Swing Controls", 80, 23, text: true),
            CreateToolboxItem("JToggleButton", "Swing Controls", 100, 23, text: true), CreateToolboxItem("JCheckBox", "Swing Controls", 90, 20, text: true),
            CreateToolboxItem("JRadioButton", "Swing Controls", 100, 20, text: true),
            new DesignToolboxItem("ButtonGroup", "ButtonGroup", DesignControlKind.Component, "Swing Controls",
                new DesignSize(0, 0)) { IsComponent = true },
            CreateToolboxItem("JComboBox", "Swing Controls", 72, 22), CreateScrollableToolboxItem("JList", 100, 130),
            CreateToolboxItem("JTextField", "Swing Controls", 100, 22),
            CreateScrollableToolboxItem("JTextArea", 166, 96, new() { ["columns"] = new DesignNumber(20), ["rows"] = new DesignNumber(5) }),
            CreateToolboxItem("JScrollBar", "Swing Controls", 17, 100), CreateToolboxItem("JSlider", "Swing Controls", 146, 20),
            CreateToolboxItem("JProgressBar", "Swing Controls", 146, 14), CreateToolboxItem("JFormattedTextField", "Swing Controls", 100, 22),
            CreateToolboxItem("JPasswordField", "Swing Controls", 100, 22), CreateToolboxItem("JSpinner", "Swing Controls", 60, 22),
            CreateToolboxItem("JSeparator", "Swing Controls", 100, 10),
            CreateScrollableToolboxItem("JTextPane", 160, 80), CreateScrollableToolboxItem("JEditorPane", 160, 80), CreateScrollableToolboxItem("JTree", 120, 160), CreateScrollableToolboxItem("JTable", 375, 200),
            CreateToolboxItem("JPanel", "Swing Containers", 100, 100), CreateToolboxItem("JTabbedPane", "Swing Containers", 200, 150) with { Children = [Tab("tab1"), Tab("tab2")] },
            CreateToolboxItem("JSplitPane", "Swing Containers", 200, 100) with { Children = [tab, tab] },
            CreateToolboxItem("JScrollPane", "Swing Containers", 100, 100), CreateToolboxItem("JToolBar", "Swing Containers", 300, 25) with { Properties = new Dictionary<string, DesignValue>() { ["rollover"] = new DesignBool(true) } },
            CreateToolboxItem("JDesktopPane", "Swing Containers", 200, 150), CreateToolboxItem("JInternalFrame", "Swing Containers", 200, 150) with { Properties = new Dictionary<string, DesignValue>() { ["visible"] = new DesignBool(true) } },
            CreateToolboxItem("JLayeredPane", "Swing Containers", 200, 150),
        ];
    }

    /// <summary>
    /// A labelled item starts with its name as its text.
    /// </summary>
    internal static DesignToolboxItem CreateToolboxItem(string type, string category, double width, double height, bool text = false) =>
        new(type, type, Kinds.GetValueOrDefault(type, DesignControlKind.Component), category, new DesignSize(width, height))
        { TextIsName = text, TextProperty = "text" };

    /// <summary>A bean NetBeans wraps in a scroll pane: the scroll pane is what is dropped,
    /// with the bean inside it as its child.</summary>
    internal static DesignToolboxItem CreateScrollableToolboxItem(string type, double width, double height, Dictionary<string, DesignValue>? properties = null) =>
        new("JScrollPane", type, DesignControlKind.Panel, "Swing Controls", new DesignSize(width, height))
        { Children = [CreateToolboxItem(type, "Swing Controls", 0, 0) with { Properties = properties ?? new() }] };

    #endregion
}
