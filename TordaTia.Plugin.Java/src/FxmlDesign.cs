/*
 * Gives the designer a JavaFX view of FXML files. It finds an .fxml file and its controller
 * source, turns the FXML tree into design elements with layouts, slots, typed property values and
 * drawable outlines, and writes edits and event handlers back. Parse reads the text through
 * FxmlModel and recurses through Element, which asks Layout how a node arranges its children, Slot
 * where its holder puts it, Value for each attribute and ShapeGeometry for shapes, whose outlines
 * are SVG path text. Apply and SetHandler go the other way through FxmlWriter, and SetHandler also
 * adds handler methods to the Java controller through JavaSource. The palette is built on first
 * use and cached, while the kind and event tables are static and shared by every instance.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Apart from the static tables, it holds only the optional document service and the palette cache;
/// Parse, Apply and the handler methods take the FXML and Java text as arguments and return new
/// text rather than keeping it.
/// </summary>
internal sealed class FxmlDesign : IUiFramework
{
    /// <summary>Whether a control fills its slot along one axis when its
    /// holder lets it. A TextArea grows both ways, other text inputs only
    /// across.</summary>
    internal static bool Grows(string type, DesignControlKind kind, bool horizontal)
        => type != "SubScene" && kind switch
        {
            DesignControlKind.Pane or DesignControlKind.Titled or DesignControlKind.Tabs
            or DesignControlKind.List or DesignControlKind.Tree or DesignControlKind.Table
            or DesignControlKind.Chart => true,
            DesignControlKind.TextInput => horizontal || type == "TextArea",
            DesignControlKind.Range or DesignControlKind.MenuBar or DesignControlKind.ToolBar
            or DesignControlKind.Scroll or DesignControlKind.Rule => horizontal,
            _ => false
        };

    /// <summary>
    /// Fully qualified event types: SetHandler imports them into the controller and writes their
    /// last segment, such as ActionEvent, as the handler's parameter type, and Action is also its
    /// fallback when an event isn't listed for the type.
    /// </summary>
    private const string Action = "javafx.event.ActionEvent";
    /// <summary>
    /// The mouse events in NodeEvents take this type, and so do those of every type that EventsOf
    /// doesn't treat separately.
    /// </summary>
    private const string Mouse = "javafx.scene.input.MouseEvent";
    /// <summary>
    /// The key events in NodeEvents take this type.
    /// </summary>
    private const string Key = "javafx.scene.input.KeyEvent";
    /// <summary>
    /// Only a Tab's two events receive this general type.
    /// </summary>
    private const string Event = "javafx.event.Event";

    /// <summary>The designer's kind for each FXML element type.</summary>
    private static readonly Dictionary<string, DesignControlKind> Kinds = new(StringComparer.Ordinal)
    {
        ["VBox"] = DesignControlKind.Pane,
        ["HBox"] = DesignControlKind.Pane,
        ["GridPane"] = DesignControlKind.Pane,
        ["BorderPane"] = DesignControlKind.Pane,
        ["AnchorPane"] = DesignControlKind.Pane,
        ["Pane"] = DesignControlKind.Pane,
        ["StackPane"] = DesignControlKind.Pane,
        ["FlowPane"] = DesignControlKind.Pane,
        ["TilePane"] = DesignControlKind.Pane,
        ["TextFlow"] = DesignControlKind.Pane,
        ["Accordion"] = DesignControlKind.Pane,
        ["ButtonBar"] = DesignControlKind.Pane,
        ["DialogPane"] = DesignControlKind.Pane,
        ["Group"] = DesignControlKind.Pane,
        ["ScrollPane"] = DesignControlKind.Pane,
        ["SplitPane"] = DesignControlKind.Pane,
        ["TitledPane"] = DesignControlKind.Titled,
        ["TabPane"] = DesignControlKind.Tabs,
        ["Tab"] = DesignControlKind.Tab,
        ["Button"] = DesignControlKind.Button,
        ["ToggleButton"] = DesignControlKind.Button,
        ["MenuButton"] = DesignControlKind.Button,
        ["SplitMenuButton"] = DesignControlKind.Button,
        ["Label"] = DesignControlKind.Text,
        ["Text"] = DesignControlKind.Text,
        ["Hyperlink"] = DesignControlKind.Link,
        ["TextField"] = DesignControlKind.TextInput,
        ["PasswordField"] = DesignControlKind.TextInput,
        ["TextArea"] = DesignControlKind.TextInput,
        ["CheckBox"] = DesignControlKind.Toggle,
        ["RadioButton"] = DesignControlKind.Radio,
        ["ComboBox"] = DesignControlKind.Combo,
        ["ChoiceBox"] = DesignControlKind.Combo,
        ["ColorPicker"] = DesignControlKind.Combo,
        ["DatePicker"] = DesignControlKind.Field,
        ["Spinner"] = DesignControlKind.Number,
        ["ListView"] = DesignControlKind.List,
        ["TableView"] = DesignControlKind.Table,
        ["TreeView"] = DesignControlKind.Tree,
        ["TreeTableView"] = DesignControlKind.Table,
        ["TableColumn"] = DesignControlKind.Column,
        ["TreeTableColumn"] = DesignControlKind.Column,
        ["MediaView"] = DesignControlKind.Picture,
        ["ImageView"] = DesignControlKind.Picture,
        ["ProgressBar"] = DesignControlKind.Progress,
        ["ProgressIndicator"] = DesignControlKind.Progress,
        ["Slider"] = DesignControlKind.Range,
        ["ScrollBar"] = DesignControlKind.Scroll,
        ["Separator"] = DesignControlKind.Rule,
        ["Rectangle"] = DesignControlKind.Shape,
        ["Circle"] = DesignControlKind.Shape,
        ["Ellipse"] = DesignControlKind.Shape,
        ["Line"] = DesignControlKind.Shape,
        ["Polygon"] = DesignControlKind.Shape,
        ["Polyline"] = DesignControlKind.Shape,
        ["Arc"] = DesignControlKind.Shape,
        ["QuadCurve"] = DesignControlKind.Shape,
        ["CubicCurve"] = DesignControlKind.Shape,
        ["SVGPath"] = DesignControlKind.Shape,
        ["Path"] = DesignControlKind.Shape,
        ["AreaChart"] = DesignControlKind.Chart,
        ["BarChart"] = DesignControlKind.Chart,
        ["BubbleChart"] = DesignControlKind.Chart,
        ["LineChart"] = DesignControlKind.Chart,
        ["PieChart"] = DesignControlKind.Chart,
        ["ScatterChart"] = DesignControlKind.Chart,
        ["StackedAreaChart"] = DesignControlKind.Chart,
        ["StackedBarChart"] = DesignControlKind.Chart,
        ["SubScene"] = DesignControlKind.Pane,
        ["Box"] = DesignControlKind.Shape,
        ["Cylinder"] = DesignControlKind.Shape,
        ["Sphere"] = DesignControlKind.Shape,
        ["MenuBar"] = DesignControlKind.MenuBar,
        ["Menu"] = DesignControlKind.MenuItem,
        ["ToolBar"] = DesignControlKind.ToolBar,
    };

    /// <summary>Properties whose values are always text, never numbers, colours or enums.</summary>
    private static readonly HashSet<string> TextProperties = new(StringComparer.Ordinal)
        { "text", "promptText", "title", "id", "style", "styleClass" };

    /// <summary>
    /// Passed on to JavaFxModules.Require when added controls need a module; it is null when the
    /// constructor got none.
    /// </summary>
    private readonly IDocumentService? _documents;
    /// <summary>
    /// Filled by the Toolbox property on its first read and reused after that.
    /// </summary>
    private IReadOnlyList<DesignToolboxItem>? _toolbox;

    public FxmlDesign(IDocumentService? documents = null) => _documents = documents;

    public string Id => "javafx";
    public string DisplayName => "JavaFX";
    /// <summary>
    /// Apply and SetHandler write changes back, so forms of this framework can be edited.
    /// </summary>
    public bool CanEdit => true;

    /// <summary>
    /// Only an existing file with an .fxml extension, in any letter case, is its own design file;
    /// anything else gives null.
    /// </summary>
    public string? FindDesignFile(string path)
        => path.EndsWith(".fxml", StringComparison.OrdinalIgnoreCase) && File.Exists(path)
            ? path
            : null;

    /// <summary>
    /// Finds the Java class named by fx:controller by walking up from the FXML's folder and trying
    /// the usual source roots at each level, so the nearest level wins. For view.fxml in
    /// /p/src/main/resources/com/example with controller com.example.Main, the walk finds
    /// /p/src/main/java/com/example/Main.java when it reaches /p/src/main.
    /// </summary>
    public string? FindCodeFile(string designFile)
    {
        // The fx:controller says exactly which class the view belongs to,
        // and that's where the methods live.
        string? controller;
        // A file that can't be read or isn't well-formed markup gives no code file rather than an
        // exception.
        try { controller = new FxmlModel(File.ReadAllText(designFile)).Controller; }
        catch (Exception e) when (e is MarkupSyntaxException or IOException) { return null; }
        // Without an fx:controller there is no class to look for.
        if (controller is null) return null;

        // Each dot of the class name becomes a folder: com.example.Main turns into
        // com/example/Main.java, joined with the platform's separator.
        var relative = Path.Combine(controller.Split('.').ToArray()) + ".java";
        // GetDirectoryName returns null above the file system's root, which ends the walk; at each
        // level the three roots are tried in the order java, src/main/java, src.
        for (var folder = Path.GetDirectoryName(designFile); folder is not null; folder = Path.GetDirectoryName(folder))
            foreach (var root in new[] { Path.Combine(folder, "java"), Path.Combine(folder, "src", "main", "java"), Path.Combine(folder, "src") })
            {
                var candidate = Path.Combine(root, relative);
                // The first hit is returned, so a class found closer to the FXML hides one further
                // up.
                if (File.Exists(candidate)) return candidate;
            }

        // No package structure at all: look next to the view.
        var siblings = Path.Combine(Path.GetDirectoryName(designFile)!, controller.Split('.')[^1] + ".java");
        // The package segments are dropped here, so com.example.Main is looked for as Main.java
        // beside the FXML; if that is missing too the result is null.
        return File.Exists(siblings) ? siblings : null;
    }

    /// <summary>
    /// Builds the design tree from the text argument alone; designFile isn't read. The result is
    /// the root element, sized from the root's prefWidth and prefHeight, plus the nodes that are
    /// kept apart as components.
    /// </summary>
    public DesignDocument Parse(string designFile, string text)
    {
        FxmlModel model;
        try { model = new FxmlModel(text); }
        catch (MarkupSyntaxException e)
        {
            // Never throw out of Parse: the error goes back as a problem,
            // with an empty pane in place of the form.
            return new DesignDocument(new DesignElement(
                "#Pane", "Pane", DesignControlKind.Pane, new DesignRect(0, 0, 600, 400),
                new Dictionary<string, DesignValue>(), Array.Empty<DesignElement>()))
            {
                // The parser's own message follows a fixed lead-in, so the user sees why reading
                // failed.
                Problems = new[] { "The FXML can't be read: " + e.Message },
                Font = Font,
            };
        }

        // Reads a size from the root element; a missing or unreadable value, or one of 0 or below
        // such as JavaFX's -1 for a computed size, falls back to 600 wide or 400 high.
        double Dimension(string attribute, double fallback)
            => double.TryParse(model.Root[attribute], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0
                ? value
                : fallback;

        // Context menus, tooltips and nodes that are never drawn become
        // components of their own.
        var unseen = model.IdOf.Keys
            .Where(n => FxmlModel.Holder(n)?.LocalName is "contextMenu" or "tooltip"
                     || FxmlModel.Unseen.Contains(n.LocalName))
            .ToList();
        // Each unseen node is built with no parent, so it gets no slot; its own children are built
        // under it as usual.
        var unseenElements = unseen.Select(n => Element(model, n, null)).ToList();

        // Element leaves Bounds at their default, so only the root gets a size, here; Slot is
        // cleared again although a null parent already gives none.
        var top = Element(model, model.Root, null) with
        {
            Bounds = new DesignRect(0, 0, Dimension("prefWidth", 600), Dimension("prefHeight", 400)),
            Slot = null,
        };
        // The unseen elements go out as Components beside the form's root.
        return new DesignDocument(top) { Font = Font, Components = unseenElements };
    }

    /// <summary>
    /// Turns one FXML node and, recursively, its drawable children into a DesignElement. The parent
    /// decides the slot, so the same type is placed differently under a GridPane than under a VBox.
    /// </summary>
    private DesignElement Element(FxmlModel model, MarkupElement node, MarkupElement? parent)
    {
        var type = node.LocalName;
        // Types missing from Kinds, such as WebView or Canvas, come through as Unknown and are
        // still built with their properties and children.
        var kind = Kinds.GetValueOrDefault(type, DesignControlKind.Unknown);

        var props = new Dictionary<string, DesignValue>(StringComparer.Ordinal);
        // Every attribute except namespace declarations, fx:id and fx:controller becomes a
        // property, so handler attributes such as onAction and holder attributes such as
        // GridPane.rowIndex are kept as well.
        foreach (var a in node.Attributes.Where(a =>
            !a.Name.StartsWith("xmlns", StringComparison.Ordinal)
            && a.Name is not ("fx:id" or "fx:controller")))
            props[a.Name] = Value(a.Name, a.Value);

        // A Font written as an element beats the attribute.
        if (node.Children.FirstOrDefault(c => c.LocalName == "font")?.Children.FirstOrDefault(c => c.LocalName == "Font") is { } font)
        {
            // For a family written with a style, such as name="System Bold", the style words are
            // taken out of the family and turned into flags, and System is shown as Segoe UI.
            var name = font["name"] ?? "System";
            // Sizes are pixels and become points by times 72/96: size="16" gives 12, and a missing
            // size uses 13, giving 9.75 like the default Font. "Arial Bold Italic" becomes family
            // Arial, bold and italic.
            props["font"] = new DesignFont(
                name.Replace(" Bold", "").Replace(" Italic", "").Replace("System", "Segoe UI"),
                (double.TryParse(font["size"], NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ? size : 13) * 72 / 96,
                name.Contains("Bold", StringComparison.Ordinal),
                name.Contains("Italic", StringComparison.Ordinal),
                false);
        }

        // Points are child elements, not an attribute, so they are flattened into one text
        // property; each value keeps one to three decimals, so 50 gives 50.0 and 1.23456 gives
        // 1.235.
        if (type is "Polygon" or "Polyline")
            props["points"] = new DesignText(string.Join(", ", Points(node)
                .Select(p => p.ToString("0.0##", CultureInfo.InvariantCulture))));

        // Each drawable child is built with this node as its parent, which is what Slot reads to
        // place it.
        var children = FxmlModel.DesignChildren(node).Select(c => Element(model, c, node)).ToList();

        // Bounds stay at their default here; only Parse sets them, for the root.
        return new DesignElement(model.IdOf[node], type, kind, default, props, children)
        {
            Layout = Layout(node),
            Slot = parent is null ? null : Slot(node, parent, type, kind),
            // Shapes carry their outline so the form can draw them.
            Geometry = kind == DesignControlKind.Shape ? ShapeGeometry(node) : null,
        };
    }

    /// <summary>The coordinates listed under a Polygon's or Polyline's
    /// points.</summary>
    internal static IReadOnlyList<double> Points(MarkupElement node)
    {
        // Each child of <points> gives one number from fx:value, or from value when that is
        // absent; unreadable text counts as 0, and a node without <points> gives an empty list.
        var list = new List<double>();
        list.AddRange(node.Children.FirstOrDefault(c => c.LocalName == "points")?.Children
            .Select(c => Number(c["fx:value"] ?? c["value"])) ?? Array.Empty<double>());
        return list;
    }

    /// <summary>The element's geometry as an SVG path for Avalonia.</summary>
    internal static string? ShapeGeometry(MarkupElement node)
    {
        // Empty or whitespace-only results become null, so a shape that can't be drawn has no
        // geometry at all.
        var fragment = Shape();
        return string.IsNullOrWhiteSpace(fragment) ? null : fragment;

        // Reads a named attribute of this node as a number, hiding the class-wide Number inside
        // this method; Box, Sphere and Cylinder pass their own fallbacks, everything else falls
        // back to 0.
        double Number(string name, double fallback = 0) => FxmlDesign.Number(node[name], fallback);

        // Maps each shape type to absolute SVG commands in the node's own coordinates: a Rectangle
        // at x=0, y=0 with width 200 and height 100 gives M 0,0 h 200 v 100 h -200 Z. A Polygon or
        // Polyline needs at least four numbers and pairs them in order, so an odd last number is
        // ignored. A Sphere draws its outline plus an ellipse 0.3 times as tall across its middle.
        // Fewer points, a Sphere radius of 0 or below, or an unlisted type give empty text.
        string Shape() => node.LocalName switch
        {
            "Rectangle" => Number("width") <= 0 || Number("height") <= 0 ? ""
                : $"M {FormatPair(Number("x"), Number("y"))} h {FormatNumber(Number("width"))} v {FormatNumber(Number("height"))} h {FormatNumber(-Number("width"))} Z",
            "Circle" => EllipsePath(Number("centerX"), Number("centerY"), Number("radius"), Number("radius")),
            "Ellipse" => EllipsePath(Number("centerX"), Number("centerY"), Number("radiusX"), Number("radiusY")),
            "Line" => $"M {FormatPair(Number("startX"), Number("startY"))} L {FormatPair(Number("endX"), Number("endY"))}",
            "Polygon" or "Polyline" when Points(node) is { Count: >= 4 } points
                => "M " + string.Join(" L ", Enumerable.Range(0, points.Count / 2).Select(i => FormatPair(points[2 * i], points[2 * i + 1])))
                 + (node.LocalName == "Polygon" ? " Z" : ""),
            "Arc" => ArcGeometry(Number("centerX"), Number("centerY"), Number("radiusX"), Number("radiusY"),
                                 Number("startAngle"), Number("length"), node["type"] ?? "OPEN"),
            "QuadCurve" => $"M {FormatPair(Number("startX"), Number("startY"))} Q {FormatPair(Number("controlX"), Number("controlY"))} {FormatPair(Number("endX"), Number("endY"))}",
            "CubicCurve" => $"M {FormatPair(Number("startX"), Number("startY"))} C {FormatPair(Number("controlX1"), Number("controlY1"))} {FormatPair(Number("controlX2"), Number("controlY2"))} {FormatPair(Number("endX"), Number("endY"))}",
            // An SVGPath's whole shape is in one attribute, ready to parse.
            "SVGPath" => node["content"] ?? "",
            "Box" => BoxGeometry(Number("width", 2), Number("height", 2), Number("depth", 2)),
            "Sphere" when Number("radius", 1) is var r && r > 0
                => EllipsePath(0, 0, r, r) + " " + EllipsePath(0, 0, r, r * 0.3),
            "Cylinder" when Number("radius", 1) is var r && Number("height", 2) is var h
                => CylinderGeometry(r, h),
            "Path" => string.Join(" ", node.Children.FirstOrDefault(c => c.LocalName == "elements")?.Children
                .Select(FormatPathElement) ?? Array.Empty<string>()),
            _ => "",
        };
    }

    /// <summary>
    /// Draws a Box centred on the origin as three closed faces: the front rectangle, a top face
    /// slanted up and right, and the right side. The slant is 0.35 of the depth; for 100 by 100 by
    /// 100 that is 35, giving M -50,-50 h 100 v 100 h -100 Z M -50,-50 l 35,-35 h 100 l -35,35 Z M
    /// 50,-50 l 35,-35 v 100 l -35,35 Z.
    /// </summary>
    private static string BoxGeometry(double width, double height, double depth)
    {
        // Same invariant, three-decimal form as FormatNumber.
        static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        // A width or height of 0 or less draws nothing, while a depth of 0 or less still draws the
        // front, with the slanted faces flattened to lines.
        if (width <= 0 || height <= 0) return "";
        var left = -width / 2;
        var top = -height / 2;
        // The depth isn't a real 3D box, the faces are drawn obliquely so the
        // form reads as a solid object rather than a flat rectangle.
        var shift = Math.Max(0, depth) * 0.35;
        var right = left + width;
        return $"M {F(left)},{F(top)} h {F(width)} v {F(height)} h {F(-width)} Z " +
               $"M {F(left)},{F(top)} l {F(shift)},{F(-shift)} h {F(width)} l {F(-shift)},{F(shift)} Z " +
               $"M {F(right)},{F(top)} l {F(shift)},{F(-shift)} v {F(height)} l {F(-shift)},{F(shift)} Z";
    }

    /// <summary>
    /// Draws a Cylinder centred on the origin: one outline down the left side, round the lower half
    /// of the bottom rim, up the right side and straight across the top, then the whole top rim as
    /// an ellipse of two half arcs. The rims are 0.3 times the radius tall, so radius 50 and height
    /// 100 give rims 15 tall at y -50 and 50.
    /// </summary>
    private static string CylinderGeometry(double radius, double height)
    {
        static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        // A radius or height of 0 or less gives no outline.
        if (radius <= 0 || height <= 0) return "";
        var top = -height / 2;
        var bottom = height / 2;
        var arc = radius * 0.3;
        return $"M {F(-radius)},{F(top)} V {F(bottom)} A {F(radius)},{F(arc)} 0 0 0 {F(radius)},{F(bottom)} V {F(top)} Z " +
               $"M {F(-radius)},{F(top)} A {F(radius)},{F(arc)} 0 1 0 {F(radius)},{F(top)} A {F(radius)},{F(arc)} 0 1 0 {F(-radius)},{F(top)} Z";
    }

    /// <summary>JavaFX's Arc: angles count counterclockwise from the
    /// positive x axis while y points down.</summary>
    private static string ArcGeometry(double cx, double cy, double rx, double ry, double start, double length, string type)
    {
        static string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        // Without a radius or a length there is nothing to draw; a negative length still draws,
        // turning the other way.
        if (rx <= 0 || ry <= 0 || length == 0) return "";

        (double x, double y) Point(double degrees)
        {
            var radians = degrees * Math.PI / 180;
            // Subtracting the sine turns JavaFX's counterclockwise angles into screen points with
            // y pointing down, so 90 degrees lands above the centre.
            return (cx + rx * Math.Cos(radians), cy - ry * Math.Sin(radians));
        }

        // With the palette Arc's values, centre 0,0, radii 100, start 45 and length 270, the ends
        // are 70.711,-70.711 and 70.711,70.711.
        var (x0, y0) = Point(start);
        var (x1, y1) = Point(start + length);
        // The two end points fit two possible arcs, so a length over 180 degrees asks SVG for the
        // larger one; 270 gives 1.
        var large = Math.Abs(length) > 180 ? 1 : 0;
        // A positive length turns counterclockwise as seen on screen, which SVG writes as sweep
        // flag 0; a negative length gets 1.
        var sweep = length > 0 ? 0 : 1;   // Y is flipped, so the sweep is too
        var arc = $"A {F(rx)},{F(ry)} 0 {large} {sweep} {F(x1)},{F(y1)}";

        // ROUND joins both ends to the centre like a pie slice, CHORD closes the ends with a
        // straight line, and OPEN or any other type leaves the curve open. The palette Arc gives M
        // 0,0 L 70.711,-70.711 A 100,100 0 1 0 70.711,70.711 Z.
        return type switch
        {
            "ROUND" => $"M {F(cx)},{F(cy)} L {F(x0)},{F(y0)} {arc} Z",
            "CHORD" => $"M {F(x0)},{F(y0)} {arc} Z",
            _ => $"M {F(x0)},{F(y0)} {arc}",
        };
    }

    /// <summary>
    /// Invariant culture with at most three decimals and trailing zeros dropped, so 2.5 stays 2.5,
    /// 200.0 becomes 200 and 1/3 becomes 0.333; the path text needs a dot whatever the user's
    /// locale.
    /// </summary>
    internal static string FormatNumber(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes a point as x,y, the form every path command in this class uses.
    /// </summary>
    internal static string FormatPair(double x, double y) => FormatNumber(x) + "," + FormatNumber(y);

    /// <summary>
    /// A full ellipse as two half arcs, lower then upper, starting and ending at its left point:
    /// centre 0,0 with radii 100 gives M -100,0 A 100,100 0 1 0 100,0 A 100,100 0 1 0 -100,0 Z.
    /// Either radius at 0 or below gives empty text.
    /// </summary>
    internal static string EllipsePath(double cx, double cy, double rx, double ry)
        => rx <= 0 || ry <= 0 ? ""
            : $"M {FormatPair(cx - rx, cy)} A {FormatPair(rx, ry)} 0 1 0 {FormatPair(cx + rx, cy)} A {FormatPair(rx, ry)} 0 1 0 {FormatPair(cx - rx, cy)} Z";

    /// <summary>One of a Path's elements as an SVG path command.</summary>
    internal static string FormatPathElement(MarkupElement element)
    {
        // Every command is written in absolute form; ArcTo's flags count only when their text is
        // exactly true, and an element type not listed gives empty text, which ShapeGeometry's
        // join leaves as extra spaces.
        return element.LocalName switch
        {
            "MoveTo" => "M " + FormatPair(Number("x"), Number("y")),
            "LineTo" => "L " + FormatPair(Number("x"), Number("y")),
            "HLineTo" => "H " + FormatNumber(Number("x")),
            "VLineTo" => "V " + FormatNumber(Number("y")),
            "QuadCurveTo" => "Q " + FormatPair(Number("controlX"), Number("controlY")) + " " + FormatPair(Number("x"), Number("y")),
            "CubicCurveTo" => $"C {FormatPair(Number("controlX1"), Number("controlY1"))} {FormatPair(Number("controlX2"), Number("controlY2"))} {FormatPair(Number("x"), Number("y"))}",
            "ArcTo" => $"A {FormatPair(Number("radiusX"), Number("radiusY"))} {FormatNumber(Number("XAxisRotation"))} {(element["largeArcFlag"] == "true" ? 1 : 0)} {(element["sweepFlag"] == "true" ? 1 : 0)} {FormatPair(Number("x"), Number("y"))}",
            "ClosePath" => "Z",
            _ => "",
        };

        // Missing or unreadable attributes read as 0, so a MoveTo with no attributes starts at the
        // origin.
        double Number(string name) => FxmlDesign.Number(element[name]);
    }

    /// <summary>
    /// The holder is the property element that wraps the node, so for a BorderPane child this is
    /// the name of the region it sits in.
    /// </summary>
    private static string? RegionOf(MarkupElement node)
        => FxmlModel.Holder(node)?.LocalName; // "top", "bottom", "left", "right", "center"

    /// <summary>
    /// Reads an Insets written as a child property element, such as &lt;padding&gt;&lt;Insets
    /// top="10" left="5"/&gt;&lt;/padding&gt;, which gives left 5, top 10, right 0, bottom 0. It
    /// returns null when no such element exists, so callers choose their own default.
    /// </summary>
    internal static DesignSpacing? Insets(MarkupElement node, string property)
    {
        var element = node.Children.FirstOrDefault(c => c.LocalName == property)?.Children
            .FirstOrDefault(c => c.LocalName == "Insets");
        return element is null ? null : new DesignSpacing(
            Side("left"), Side("top"), Side("right"), Side("bottom"));

        // Sides that are unwritten or unreadable are 0.
        double Side(string side)
            => double.TryParse(element![side], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    }

    /// <summary>
    /// The -1 fallback makes a missing or unreadable value null along with 0 and negative values,
    /// so only a real size is returned.
    /// </summary>
    private static double? Positive(string? text)
    {
        var value = Number(text, -1);
        return value > 0 ? value : null;
    }

    /// <summary>
    /// The shared number reader: invariant culture, signs and exponents allowed, and the fallback,
    /// 0 unless given, for null or unreadable text.
    /// </summary>
    private static double Number(string? text, double fallback = 0)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static DesignLayout? Layout(MarkupElement node)
    {
        // Missing padding becomes zero on all sides, which the arms below pass on as the inset.
        var inset = Insets(node, "padding") ?? new(0, 0, 0, 0);
        // For the two boxes, ContentAlignment is the Pos part along the stacking direction: the
        // vertical part for a VBox, the horizontal part for an HBox. A FlowPane or TilePane swaps
        // its gaps with its orientation: vertically, vgap separates items within a column and hgap
        // the columns. Only the exact text VERTICAL counts as vertical. A TitledPane with padding
        // 10 on every side gets an inset of 11, 36, 11, 11 as left, top, right, bottom.
        return node.LocalName switch
        {
            "VBox" => new DesignLayout(DesignLayoutKind.Stack)
            {
                Spacing = Number(node["spacing"]),
                Inset = inset,
                ContentAlignment = Pos(node["alignment"]).Across,
            },
            "HBox" => new DesignLayout(DesignLayoutKind.Stack)
            {
                Horizontal = true,
                Spacing = Number(node["spacing"]),
                Inset = inset,
                ContentAlignment = Pos(node["alignment"]).Along,
            },
            "FlowPane" or "TilePane" => node["orientation"] == "VERTICAL"
                ? new DesignLayout(DesignLayoutKind.Flow)
                {
                    Spacing = Number(node["vgap"]),
                    LineSpacing = Number(node["hgap"]),
                    ContentAlignment = Pos(node["alignment"]).Across,
                    CrossAlignment = Pos(node["alignment"]).Along,
                    UniformItems = node.LocalName == "TilePane",
                    TileWidth = Positive(node["prefTileWidth"]),
                    TileHeight = Positive(node["prefTileHeight"]),
                    Inset = inset,
                }
                : new DesignLayout(DesignLayoutKind.Flow)
                {
                    Horizontal = true,
                    Spacing = Number(node["hgap"]),
                    LineSpacing = Number(node["vgap"]),
                    ContentAlignment = Pos(node["alignment"]).Along,
                    CrossAlignment = Pos(node["alignment"]).Across,
                    UniformItems = node.LocalName == "TilePane",
                    TileWidth = Positive(node["prefTileWidth"]),
                    TileHeight = Positive(node["prefTileHeight"]),
                    Inset = inset,
                },
            "TextFlow" => new DesignLayout(DesignLayoutKind.TextFlow)
            {
                LineSpacing = Number(node["lineSpacing"]),
                ContentAlignment = node["textAlignment"] switch
                {
                    "CENTER" => DesignAlignment.Center,
                    "RIGHT" => DesignAlignment.End,
                    _ => DesignAlignment.Start
                },
                Justify = node["textAlignment"] == "JUSTIFY",
                Inset = inset
            },
            // An Accordion's panes sit one under another.
            "Accordion" => new DesignLayout(DesignLayoutKind.Stack),
            // A ButtonBar lines its buttons up at the right.
            "ButtonBar" => new DesignLayout(DesignLayoutKind.Stack)
                { Horizontal = true, Spacing = 6, ContentAlignment = DesignAlignment.End, Inset = inset },
            "DialogPane" => new DesignLayout(DesignLayoutKind.Grid) { Inset = inset },
            "GridPane" => new DesignLayout(DesignLayoutKind.Grid)
            {
                Columns = Constraints(node, "columnConstraints", "ColumnConstraints", "Width", "hgrow",
                                      Cells(node, "columnIndex", "columnSpan")),
                Rows = Constraints(node, "rowConstraints", "RowConstraints", "Height", "vgrow",
                                   Cells(node, "rowIndex", "rowSpan")),
                Inset = inset,
            },
            "BorderPane" => new DesignLayout(DesignLayoutKind.Border) { Inset = inset },
            "Pane" or "AnchorPane" or "Group" => new DesignLayout(DesignLayoutKind.Canvas) { Inset = inset },
            // These hold their children on top of one another in a single cell.
            "SubScene" or "StackPane" or "ScrollPane" or "Tab" => new DesignLayout(DesignLayoutKind.Grid) { Inset = inset },
            // The title and its arrow are drawn above the content with a
            // border round them, so the content is padded to make room for
            // them.
            "TitledPane" => new DesignLayout(DesignLayoutKind.Grid)
                { Inset = new DesignSpacing(inset.Left + 1, inset.Top + 26, inset.Right + 1, inset.Bottom + 1) },
            "TabPane" => new DesignLayout(DesignLayoutKind.Tabs),
            "SplitPane" => node["orientation"] == "VERTICAL"
                ? new DesignLayout(DesignLayoutKind.Grid) { Rows = SplitRows(node) }
                : new DesignLayout(DesignLayoutKind.Grid) { Columns = SplitColumns(node) },
            _ => null,
        };
    }

    /// <summary>Splits a JavaFX Pos such as TOP_LEFT into its horizontal
    /// part (first) and its vertical part (second).</summary>
    private static (DesignAlignment Along, DesignAlignment Across) Pos(string? text)
    {
        // A missing Pos is read as TOP_LEFT, so both parts are Start.
        text ??= "TOP_LEFT";
        // The suffix gives the horizontal part and the prefix the vertical, so BOTTOM_RIGHT gives
        // End and End, CENTER_LEFT gives Start and Center, and TOP_CENTER gives Center and Start;
        // a BASELINE prefix counts as Start.
        var across = text.EndsWith("LEFT", StringComparison.Ordinal) ? DesignAlignment.Start
            : text.EndsWith("RIGHT", StringComparison.Ordinal) ? DesignAlignment.End : DesignAlignment.Center;
        var along = text.StartsWith("CENTER", StringComparison.Ordinal) ? DesignAlignment.Center
            : text.StartsWith("BOTTOM", StringComparison.Ordinal) ? DesignAlignment.End : DesignAlignment.Start;
        // The horizontal part goes out as the tuple's first element, named Along, and the vertical
        // part as Across; callers pick a screen axis by these names.
        return (across, along);
    }

    /// <summary>
    /// Counts the tracks the children reach: the largest index plus span over all children, with
    /// missing indexes as 0, spans below 1 as 1 and fractions cut off. Children at columnIndex 0
    /// and at columnIndex 2 with columnSpan 2 need 4 columns, and a grid without children needs 1.
    /// </summary>
    private static int Cells(MarkupElement grid, string index, string span)
        => FxmlModel.DesignChildren(grid).Select(c => (int)Number(c["GridPane." + index])
                                                      + Math.Max(1, (int)Number(c["GridPane." + span], 1)))
                    .DefaultIfEmpty(1).Max();

    /// <summary>
    /// Turns each ColumnConstraints or RowConstraints into a track, then pads with Auto tracks up
    /// to the count the children use; constraints beyond that count are kept. The first rule that
    /// holds wins: a positive percent, then grow ALWAYS as Star, then a positive pref size, with
    /// min standing in only when pref is missing or unreadable, else Auto. So hgrow="ALWAYS"
    /// prefWidth="100" is Star, and prefWidth="-1" minWidth="50" is Auto.
    /// </summary>
    private static IReadOnlyList<DesignGridLength> Constraints(MarkupElement grid, string property, string type, string size, string grow, int used)
    {
        // size and grow name the axis: Width and hgrow for columns, Height and vgrow for rows.
        var list = grid.Children.FirstOrDefault(c => c.LocalName == property);
        var tracks = list is null ? new List<DesignGridLength>() : list.Children
            .Where(c => c.LocalName == type)
            .Select<MarkupElement, DesignGridLength>(c =>
            {
                var percent = Number(c["percent" + size]);
                if (percent > 0) return new DesignGridLength(percent, DesignGridUnit.Percent);
                if (c[grow] == "ALWAYS") return DesignGridLength.Star;
                var pref = Number(c["pref" + size], Number(c["min" + size]));
                return pref > 0 ? new DesignGridLength(pref, DesignGridUnit.Pixel) : new DesignGridLength(1, DesignGridUnit.Auto);
            })
            .ToList();
        // Columns and rows that are in use but have no constraints size to
        // their content.
        while (tracks.Count < used) tracks.Add(new DesignGridLength(1, DesignGridUnit.Auto));
        return tracks;
    }

    /// <summary>One equal track per pane of a SplitPane.</summary>
    private static IReadOnlyList<DesignGridLength> SplitColumns(MarkupElement node)
    {
        var widths = new List<DesignGridLength>();
        widths.AddRange(FxmlModel.DesignChildren(node).Select(_ => DesignGridLength.Star));
        return widths;
    }

    /// <summary>
    /// Like SplitColumns, for a vertical SplitPane: each pane gets a Star row, so the panes share
    /// the height evenly.
    /// </summary>
    private static IReadOnlyList<DesignGridLength> SplitRows(MarkupElement node)
    {
        var heights = new List<DesignGridLength>();
        heights.AddRange(FxmlModel.DesignChildren(node).Select(_ => DesignGridLength.Star));
        return heights;
    }

    /// <summary>Where the holder put it. Omitted only means the defaults,
    /// so nothing is pinned unless the file says so.</summary>
    private static DesignSlot? Slot(MarkupElement node, MarkupElement parent, string nodeType, DesignControlKind kind)
    {
        var parentName = parent.LocalName;
        // Names of the attributes that hold this type's width and height; a null name leaves that
        // extent unset.
        var (widthAttr, heightAttr) = FxmlModel.SizeAttributes(node.LocalName);
        // Whether the control stretches on each axis also sets the defaults that most holders
        // below keep.
        var growsWidth = Grows(nodeType, kind, true);
        var growsHeight = Grows(nodeType, kind, false);
        // The base every holder starts from: a margin from the holder-prefixed property element
        // such as <VBox.margin>, any explicit sizes, and stretching only on the axes the control
        // grows along.
        var slot = new DesignSlot
        {
            Margin = Insets(node, parentName + ".margin") ?? new(0, 0, 0, 0),
            Width = Extent(widthAttr),
            Height = Extent(heightAttr),
            PreferredSize = true,
            // Controls that grow fill the holder, the rest sit at its start.
            HorizontalAlignment = growsWidth ? DesignAlignment.Stretch : DesignAlignment.Start,
            VerticalAlignment = growsHeight ? DesignAlignment.Stretch : DesignAlignment.Start,
        };

        // Each holder refines the base slot. In a GridPane, unset halignment keeps the base, while
        // unset valignment centres a control that doesn't grow down. A BorderPane child stretches
        // only along its region. Under AnchorPane, Pane or Group the left and top anchors win over
        // layoutX and layoutY, and 0 is used when neither is written. A StackPane child with
        // alignment BOTTOM_RIGHT sits at End on both axes unless it grows.
        return parentName switch
        {
            "GridPane" => slot with
            {
                Row = (int)Number(node["GridPane.rowIndex"]),
                Column = (int)Number(node["GridPane.columnIndex"]),
                RowSpan = Math.Max(1, (int)Number(node["GridPane.rowSpan"], 1)),
                ColumnSpan = Math.Max(1, (int)Number(node["GridPane.columnSpan"], 1)),
                HorizontalAlignment = node["GridPane.halignment"] is { } h ? ParseAlignment(h) : slot.HorizontalAlignment,
                VerticalAlignment = node["GridPane.valignment"] is { } v ? ParseAlignment(v) : (growsHeight ? DesignAlignment.Stretch : DesignAlignment.Center),
            },
            "BorderPane" => slot with
            {
                Dock = RegionOf(node) switch { "top" => DesignDock.Top, "bottom" => DesignDock.Bottom, "right" => DesignDock.Right, _ => DesignDock.Left },
                // Top and bottom stretch across, left and right stretch down,
                // the centre both ways, where the control grows that way.
                HorizontalAlignment = RegionOf(node) is "top" or "bottom" or "center" && growsWidth ? DesignAlignment.Stretch : DesignAlignment.Start,
                VerticalAlignment = RegionOf(node) is "left" or "right" or "center" && growsHeight ? DesignAlignment.Stretch : DesignAlignment.Start,
            },
            "AnchorPane" or "Pane" or "Group" => slot with
            {
                Left = node["AnchorPane.leftAnchor"] is { } l ? Number(l) : Number(node["layoutX"]),
                Top = node["AnchorPane.topAnchor"] is { } t ? Number(t) : Number(node["layoutY"]),
            },
            // A growing child fills the box across unless the holder has
            // fillWidth="false"; otherwise the holder's alignment places it.
            "VBox" when growsWidth && parent["fillWidth"] != "false" => slot,
            "VBox" => slot with { HorizontalAlignment = Pos(parent["alignment"]).Along },
            "HBox" when growsHeight && parent["fillHeight"] != "false" => slot,
            "HBox" => slot with { VerticalAlignment = Pos(parent["alignment"]).Across },
            "FlowPane" when parent["orientation"] == "VERTICAL" => slot with
            {
                HorizontalAlignment = Pos(parent["columnHalignment"] ?? "LEFT").Along,
                VerticalAlignment = DesignAlignment.Start,
            },
            "FlowPane" => slot with
            {
                HorizontalAlignment = DesignAlignment.Start,
                VerticalAlignment = Pos(parent["rowValignment"] ?? "CENTER").Across,
            },
            "TilePane" => Pos(parent["tileAlignment"] ?? "CENTER") is var p
                ? slot with
                {
                    HorizontalAlignment = growsWidth ? DesignAlignment.Stretch : p.Along,
                    VerticalAlignment = growsHeight ? DesignAlignment.Stretch : p.Across,
                }
                : slot,
            "TextFlow" when nodeType == "Text" => slot with { TextRun = true, Width = null },
            // One on top of another, across the whole pane.
            "SubScene" => slot with
            {
                HorizontalAlignment = DesignAlignment.Stretch,
                VerticalAlignment = DesignAlignment.Stretch,
            },
            "StackPane" => ((Func<DesignSlot>)(() =>
            {
                // A missing StackPane.alignment centres the child both ways; the lambda invoked in
                // place gives this arm room for a local variable.
                var alignment = node["StackPane.alignment"] ?? "CENTER";
                return slot with
                {
                    HorizontalAlignment = growsWidth ? DesignAlignment.Stretch
                        : alignment.Contains("LEFT") ? DesignAlignment.Start
                        : alignment.Contains("RIGHT") ? DesignAlignment.End : DesignAlignment.Center,
                    VerticalAlignment = growsHeight ? DesignAlignment.Stretch
                        : alignment.StartsWith("TOP") ? DesignAlignment.Start
                        : alignment.StartsWith("BOTTOM") ? DesignAlignment.End : DesignAlignment.Center,
                };
            }))(),
            _ => slot,
        };

        // An absent name, a missing value or unreadable text gives null through the -1 fallback,
        // while 0 is kept as an explicit size.
        double? Extent(string? attribute)
            => attribute is not null && Number(node[attribute], -1) is var value && value >= 0 ? value : null;
    }

    /// <summary>JavaFX's vocabulary for where to start or where to finish.</summary>
    internal static DesignAlignment ParseAlignment(string text) => text switch
    {
        "LEFT" or "TOP" => DesignAlignment.Start,
        "CENTER" => DesignAlignment.Center,
        "RIGHT" or "BOTTOM" => DesignAlignment.End,
        _ => DesignAlignment.Stretch,
    };

    /// <summary>
    /// Lists an element's type and then its descendants' types depth first, so an Accordion holding
    /// a TitledPane with an AnchorPane inside yields Accordion, TitledPane, AnchorPane.
    /// </summary>
    internal static IEnumerable<string> FlattenTypes(DesignElement element)
        => element.Children.SelectMany(FlattenTypes).Prepend(element.Type);

    /// <summary>Reads an attribute's text as a designer value.</summary>
    internal static DesignValue Value(string property, string text)
    {
        // FXML's $ references, % resource keys and ${ } bindings are checked before anything else,
        // so "%title" on a text property stays a resource key.
        if (text.StartsWith('$') || text.StartsWith('%') || text.StartsWith("${", StringComparison.Ordinal))
            return new DesignOpaque(text);                 // a resource or a binding, kept as written
        // The listed text properties stay text even when they look like numbers or booleans:
        // text="42" is text, not 42.
        if (TextProperties.Contains(property))
            return new DesignText(text) { Source = text };
        // A colour only where the property says it's one, so text like
        // "blue" stays text everywhere else.
        if (property is "textFill" or "fill" or "stroke" or "color" && Color(text) is { } color)
            return color with { Source = text };
        // Only the exact lowercase words are booleans; "True" falls through and, not being all
        // capitals, ends as text.
        if (text is "true" or "false") return new DesignBool(text == "true") { Source = text };
        // Invariant parsing accepts 1.5 and 1e3 in any locale; hex colour text such as #FF0000 on
        // a property not named as a colour is no number and ends as text.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return new DesignNumber(number) { Source = text };
        // Upper-case letters and underscores only, so VERTICAL and TOP_LEFT become enums, as does
        // BLUE on a property that isn't a colour; digits or lower case keep the value text.
        if (Regex.IsMatch(text, "^[A-Z][A-Z_]*$"))
            return new DesignEnum(text) { Source = text };   // enum constant: BOTTOM, CENTER…
        return new DesignText(text) { Source = text };
    }

    /// <summary>FXML's colour forms: <c>#RGB</c>, <c>#RRGGBB</c>, <c>#RGBA</c>,
    /// <c>#RRGGBBAA</c>, the same after <c>0x</c>, and colour names.</summary>
    internal static DesignColor? Color(string text)
    {
        // Takes off a # or a 0x prefix, the latter in any letter case; text with neither goes on
        // to the name lookup.
        string? hex = text.StartsWith('#') ? text[1..]
            : text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text[2..] : null;
        if (hex is not null)
        {
            // Short forms double each digit: #F0A becomes FF00AA, and #F0A8 becomes FF00AA88.
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            // Without an alpha pair the colour is opaque.
            if (hex.Length == 6) hex += "FF";          // RRGGBB
            // Any other length, or a character that isn't a hex digit, means no colour.
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgba))
                return null;
            // The text is RRGGBBAA, so the lowest byte is alpha and the top byte red: #1E90FF
            // gives alpha 255, red 30, green 144, blue 255, the same values as CreateShape's
            // default fill. Hex colours carry no name.
            return new DesignColor((byte)rgba, (byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), null);
        }

        // A colour name such as ALICEBLUE or aliceblue. The name goes back
        // with the value, so it's written out the way it was.
        var known = System.Drawing.Color.FromName(text.Replace("_", ""));
        // Underscores are dropped first, so DODGER_BLUE is looked up as DODGERBLUE; if that isn't
        // known, the original text, underscores included, is retried with only its first letter
        // capital.
        if (!known.IsKnownColor && text.Length > 0)
        {
            // Otherwise try it capitalised.
            var firstLetter = char.ToUpperInvariant(text[0]);
            known = System.Drawing.Color.FromName(firstLetter + text[1..].ToLowerInvariant());
        }
        // An unknown name gives null, and Value then goes on to its other readings of the text.
        return known.IsKnownColor ? new DesignColor(known.A, known.R, known.G, known.B, text) : null;
    }

    /// <summary>
    /// Applies the edits to the FXML text with FxmlWriter and returns it; adding controls may also
    /// bring in a module requirement through JavaFxModules.
    /// </summary>
    public string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits)
    {
        var result = FxmlWriter.Apply(text, edits);
        // Controls added to the form may need a JavaFX module that the
        // project doesn't require yet.
        var types = edits.OfType<AddElementEdit>().SelectMany(e => FlattenTypes(e.Element)).Distinct();
        // Distinct types, nested children included, so each module is asked for once per type even
        // when several controls of that type are added.
        foreach (var type in types)
        {
            var module = JavaFxModules.ModuleOf(type);
            // Types without a module are skipped; the document service is passed along as it is,
            // possibly null.
            if (module is not null) JavaFxModules.Require(designFile, type, module, _documents);
        }

        return result;
    }

    /// <summary>
    /// Unnamed elements get the stem # plus their type, such as #Button; HandlerName relies on that
    /// # to fall back to the type.
    /// </summary>
    public string NameStem(string designFile, string type) => "#" + type;

    /// <summary>The events a type can fire, each with the JavaFX type its
    /// handler receives.</summary>
    internal static IReadOnlyList<(string Name, string Parameter)> EventsOf(string type) => type switch
    {
        // A Tab isn't a node: it has only its own events.
        "Tab" => new (string, string)[]
        {
            ("onClosed", Event),
            ("onSelectionChanged", Event),
        },
        // Menu items only fire onAction.
        "Menu" or "MenuItem" or "CheckMenuItem" or "RadioMenuItem" or "CustomMenuItem"
            => new[] { ("onAction", Action) },
        "TableColumn" or "ContextMenu" or "QuadCurveTo" or "TreeTableColumn"
            or "SeparatorMenuItem" or "Tooltip" or "HLineTo" or "VLineTo"
            or "MoveTo" or "LineTo" or "CubicCurveTo" or "ArcTo" or "ClosePath" => Array.Empty<(string, string)>(),
        _ => NodeEvents
            .Concat(DefaultEvents.TryGetValue(type, out var defaultEvent) && defaultEvent == "onAction"
                ? new[] { ("onAction", Action) } : Array.Empty<(string, string)>())
            .OrderBy(e => e.Item1, StringComparer.Ordinal).ToList(),
    };

    /// <summary>
    /// Lists the type's events and marks the one DefaultEvents names. A Button gets the eight key
    /// and mouse events plus onAction, sorted ordinally so onAction comes first, and onAction is
    /// marked; a ListView has no onAction and gets onMouseClicked marked instead. Types missing
    /// from DefaultEvents have nothing marked.
    /// </summary>
    public IReadOnlyList<DesignEventInfo> Events(DesignElement element)
    {
        var list = new List<DesignEventInfo>();
        list.AddRange(EventsOf(element.Type).Select(e =>
            new DesignEventInfo(e.Name, DefaultEvents.GetValueOrDefault(element.Type) == e.Name)));
        return list;
    }

    // Every JavaFX node fires these key and mouse events.
    private static readonly (string, string)[] NodeEvents =
    {
        ("onKeyPressed", Key), ("onKeyReleased", Key), ("onKeyTyped", Key),
        ("onMouseClicked", Mouse), ("onMouseEntered", Mouse), ("onMouseExited", Mouse),
        ("onMousePressed", Mouse), ("onMouseReleased", Mouse),
    };

    /// <summary>A control's default event, the one the designer suggests
    /// first.</summary>
    private static readonly Dictionary<string, string> DefaultEvents = new(StringComparer.Ordinal)
    {
        ["Button"] = "onAction",
        ["ToggleButton"] = "onAction",
        ["CheckBox"] = "onAction",
        ["RadioButton"] = "onAction",
        ["Hyperlink"] = "onAction",
        ["MenuButton"] = "onAction",
        ["SplitMenuButton"] = "onAction",
        ["TextField"] = "onAction",
        ["PasswordField"] = "onAction",
        ["ComboBox"] = "onAction",
        ["ChoiceBox"] = "onAction",
        ["DatePicker"] = "onAction",
        ["ColorPicker"] = "onAction",
        ["ListView"] = "onMouseClicked",
        ["TableView"] = "onMouseClicked",
        ["TreeView"] = "onMouseClicked",
        ["TreeTableView"] = "onMouseClicked",
        ["Tab"] = "onSelectionChanged",
        ["Menu"] = "onAction", ["MenuItem"] = "onAction",
        ["CheckMenuItem"] = "onAction", ["RadioMenuItem"] = "onAction",
    };

    /// <summary>
    /// Builds handle, then the name with its first letter capital, then the event without its on
    /// prefix: id saveButton with onAction gives handleSaveButtonAction, and an unnamed Button with
    /// onMouseClicked gives handleButtonMouseClicked. Event names that don't start with on are
    /// appended whole.
    /// </summary>
    public string HandlerName(DesignElement element, string eventName)
    {
        // An unnamed node is known by its type.
        var name = element.Id.StartsWith('#') ? element.Type : element.Id;
        return "handle" + char.ToUpperInvariant(name[0]) + name[1..]
            + (eventName.StartsWith("on", StringComparison.Ordinal) ? eventName[2..] : eventName);
    }

    // JavaFX's default font, 13 pixels, in points.
    private static readonly DesignFont Font = new("Segoe UI", 9.75, false, false, false);

    /// <summary>
    /// Reads the handler bindings from the FXML alone; the code text isn't consulted. Every
    /// attribute starting with on whose value starts with # counts, so onAction="#save" on the
    /// element keyed ok gives (ok, onAction, save), while values without # are skipped. Unreadable
    /// FXML gives an empty list.
    /// </summary>
    public IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string codeText)
    {
        FxmlModel model;
        try { model = new FxmlModel(designText); }
        catch (MarkupSyntaxException) { return Array.Empty<DesignHandler>(); }
        var list = new List<DesignHandler>();
        list.AddRange(from pair in model.ById
                      from attribute in pair.Value.Attributes
                      where attribute.Name.StartsWith("on", StringComparison.Ordinal)
                         && attribute.Value.StartsWith('#')
                      select new DesignHandler(pair.Key, attribute.Name, attribute.Value[1..]));
        return list;
    }

    /// <summary>Points an element's event at a method, or unsets it when the
    /// name is empty. The method is created inside the file's own class if
    /// it isn't there yet.</summary>
    public DesignHandlerChange SetHandler(string designFile, string designText, string codeText,
                                          string elementId, string eventName, string method)
    {
        // Unlike Parse and Handlers, this method doesn't catch malformed markup; it reaches the
        // caller.
        var model = new FxmlModel(designText);
        // An id that isn't in the FXML is reported as a DesignEditException before anything is
        // changed.
        var node = model.Find(elementId) ?? throw new DesignEditException("There's no " + elementId + " here.");
        // An empty name removes the event attribute; otherwise the attribute is set to # and the
        // method name, the form Handlers reads back.
        DesignEdit edit = string.IsNullOrEmpty(method)
            ? new ResetPropertyEdit(elementId, eventName)
            : new SetPropertyEdit(elementId, eventName, new DesignText("#" + method));
        // The FXML is rewritten first, so the returned change carries it whether or not the code
        // needs work.
        designText = FxmlWriter.Apply(designText, new[] { edit });
        // Unsetting touches only the FXML: the code and any existing method stay as they are, and
        // no line is given.
        if (string.IsNullOrEmpty(method)) return new DesignHandlerChange(designText, codeText, null);

        // Only the simple class name, Main for com.example.Main, is used to find the class in the
        // code text.
        var controller = model.Controller?.Split('.')[^1]
            ?? throw new DesignEditException("This FXML has no fx:controller, so it has no class for handlers.");
        // An event not listed for the node's type finds only the empty tuple, whose null parameter
        // falls back to ActionEvent; onMouseClicked on a Button gives MouseEvent.
        var parameter = EventsOf(node.LocalName).FirstOrDefault(e => e.Name == eventName).Parameter ?? Action;

        // Imports are added only when the method doesn't exist yet, so binding to an existing
        // method leaves the imports alone.
        if (!JavaSource.MethodBody(codeText, controller, method).HasValue)
        {
            // The annotation and the event's type are both named in the template below.
            codeText = JavaSource.EnsureImport(codeText, "javafx.fxml.FXML");
            codeText = JavaSource.EnsureImport(codeText, parameter);
        }
        (codeText, var line) = JavaSource.EnsureMethod(
            codeText, controller, method, new[]
            {
                "@FXML",
                "private void " + method + "(" + parameter.Split('.')[^1] + " event) {",
                "|",
                "}",
            });
        // The line from EnsureMethod goes back with both texts; for method save on onAction the
        // template is @FXML, private void save(ActionEvent event) {, a | line and a closing brace.
        return new DesignHandlerChange(designText, codeText, line);
    }

    // The palette, built the first time it's asked for.
    public IReadOnlyList<DesignToolboxItem> Toolbox => _toolbox ??= BuildToolbox();

    /// <summary>
    /// Shapes start with a DODGERBLUE fill and a BLACK stroke; the caller's properties come after
    /// them and the last value per name wins, so the Polyline's TRANSPARENT fill replaces the blue.
    /// </summary>
    internal static DesignToolboxItem CreateShape(string type, params (string, DesignValue)[] properties)
        => new(type, type, DesignControlKind.Shape, "Shapes", new DesignSize(0, 0))
        {
            Properties = new (string, DesignValue)[]
                {
                    ("fill", new DesignColor(255, 30, 144, 255, "DODGERBLUE")),
                    ("stroke", new DesignColor(255, 0, 0, 0, "BLACK")),
                }
                .Concat(properties).GroupBy(p => p.Item1).ToDictionary(g => g.Key, g => g.Last().Item2),
        };

    /// <summary>
    /// Path commands have no kind of their own and carry only the properties they are given.
    /// </summary>
    internal static DesignToolboxItem CreatePathCommand(string type, params (string, DesignValue)[] properties)
        => new(type, type, DesignControlKind.Unknown, "Shapes", new DesignSize(0, 0))
        {
            Properties = properties.ToDictionary(p => p.Item1, p => p.Item2),
            // Only legal inside a Path's <elements>.
            Parents = new[] { "Path" },
        };

    /// <summary>
    /// The kind comes from Kinds, Unknown for unlisted types, and the places a control may go come
    /// from FxmlModel.OnlyIn.
    /// </summary>
    internal static DesignToolboxItem CreateControl(string type, string category, double width, double height,
                                                    params (string, DesignValue)[] properties)
        => new(type, type, Kinds.GetValueOrDefault(type, DesignControlKind.Unknown), category, new DesignSize(width, height))
        {
            Properties = properties.ToDictionary(p => p.Item1, p => p.Item2),
            Parents = FxmlModel.OnlyIn(type),
        };

    /// <summary>
    /// Builds the palette grouped by category, in the order Containers, Controls, Menus &amp;
    /// Toolbars, Miscellaneous, Shapes, Charts and 3D; orientation variants of one type are
    /// separate items with their own display names.
    /// </summary>
    private static IReadOnlyList<DesignToolboxItem> BuildToolbox()
    {
        // Short form for the numeric properties of the shape and 3D entries.
        static DesignNumber N(double value) => new(value);
        // Controls whose only starting property is their text; entries outside Controls change the
        // category with a with expression.
        DesignToolboxItem Text(string type, string text) => CreateControl(type, "Controls", 0, 0, ("text", new DesignText(text)));
        // Two columns, C1 and C2, for the two table views.
        DesignToolboxItem[] Columns(string type) => new[] { Text(type, "C1"), Text(type, "C2") };

        // A Tab for the TabPane, and an empty pane to put inside other
        // containers.
        var tab = CreateControl("Tab", "Containers", 0, 0, ("text", new DesignText("Tab")));
        // One empty AnchorPane item, reused as the content of the Accordion's panes and of both
        // SplitPanes' halves.
        var pane = CreateControl("AnchorPane", "Containers", 0, 0);

        // A TitledPane with the given title and the shared empty pane inside.
        DesignToolboxItem Titled(string title)
        {
            var titled = Text("TitledPane", title);
            return titled with { Children = new[] { pane } };
        }

        // Two menu items shared by MenuButton and SplitMenuButton.
        var column = new[] { Text("MenuItem", "Action 1"), Text("MenuItem", "Action 2") };
        // Typed as DesignValue so the tuple fits CreateControl's params array; it marks the
        // vertical SplitPane, ScrollBar, Separator and Slider.
        var vertical = ("orientation", new DesignEnum("VERTICAL") as DesignValue);
        var list = new List<DesignToolboxItem>();
        // The Accordion starts with three titled panes, untitled 1 to untitled 3.
        list.Add(CreateControl("Accordion", "Containers", 200, 200) with
            { Children = new[] { Titled("untitled 1"), Titled("untitled 2"), Titled("untitled 3") } });
        list.Add(CreateControl("AnchorPane", "Containers", 200, 200));
        list.Add(CreateControl("BorderPane", "Containers", 200, 200));
        list.Add(CreateControl("ButtonBar", "Containers", 200, 40));
        list.Add(CreateControl("DialogPane", "Containers", 320, 240));
        list.Add(CreateControl("FlowPane", "Containers", 200, 200));
        list.Add(CreateControl("GridPane", "Containers", 200, 200));
        list.Add(CreateControl("HBox", "Containers", 200, 100));
        list.Add(CreateControl("Pane", "Containers", 200, 200));
        list.Add(CreateControl("ScrollPane", "Containers", 200, 200));
        // A SplitPane comes with two panes to split.
        list.Add(CreateControl("SplitPane", "Containers", 200, 160) with
            { DisplayName = "SplitPane (horizontal)", Children = new[] { pane, pane } });
        // Same type as the entry above; only the orientation property, the size and the display
        // name differ.
        list.Add(CreateControl("SplitPane", "Containers", 160, 200, vertical) with
            { DisplayName = "SplitPane (vertical)", Children = new[] { pane, pane } });
        list.Add(CreateControl("StackPane", "Containers", 200, 200));
        // Replaces the tab's whole property set, so the palette Tab reads Untitled Tab while the
        // tabs inside the TabPane below keep Tab.
        list.Add(tab with { Properties = new Dictionary<string, DesignValue> { ["text"] = new DesignText("Untitled Tab") } });
        list.Add(CreateControl("TabPane", "Containers", 200, 200) with { Children = new[] { tab, tab } });
        list.Add(CreateControl("TextFlow", "Containers", 200, 100));
        list.Add(CreateControl("TilePane", "Containers", 200, 200));
        list.Add(CreateControl("TitledPane", "Containers", 200, 200, ("text", new DesignText("untitled"))));
        list.Add(CreateControl("VBox", "Containers", 100, 200));
        list.Add(Text("Button", "Button"));
        list.Add(Text("CheckBox", "CheckBox"));
        list.Add(CreateControl("ChoiceBox", "Controls", 150, 0));
        list.Add(CreateControl("ColorPicker", "Controls", 0, 0));
        list.Add(CreateControl("ComboBox", "Controls", 150, 0));
        list.Add(CreateControl("DatePicker", "Controls", 0, 0));
        // Not in Kinds, so it gets kind Unknown, as do Pagination, WebView, Canvas, Region,
        // SwingNode, MeshView and the cameras and lights.
        list.Add(CreateControl("HTMLEditor", "Controls", 500, 200));
        list.Add(Text("Hyperlink", "Hyperlink"));
        list.Add(CreateControl("ImageView", "Controls", 100, 100));
        list.Add(Text("Label", "Label"));
        list.Add(CreateControl("ListView", "Controls", 200, 200));
        list.Add(CreateControl("MediaView", "Controls", 200, 150));
        list.Add(Text("MenuButton", "MenuButton") with { Children = column });
        list.Add(CreateControl("Pagination", "Controls", 200, 200));
        list.Add(CreateControl("PasswordField", "Controls", 0, 0));
        list.Add(CreateControl("ProgressBar", "Controls", 200, 0, ("progress", new DesignNumber(0))));
        list.Add(CreateControl("ProgressIndicator", "Controls", 0, 0, ("progress", new DesignNumber(0))));
        list.Add(Text("RadioButton", "RadioButton"));
        // Both ScrollBars share one type; the second one's VERTICAL orientation and swapped size
        // tell them apart.
        list.Add(CreateControl("ScrollBar", "Controls", 100, 17) with { DisplayName = "ScrollBar (horizontal)" });
        list.Add(CreateControl("ScrollBar", "Controls", 17, 100, vertical) with { DisplayName = "ScrollBar (vertical)" });
        list.Add(CreateControl("Separator", "Controls", 200, 6) with { DisplayName = "Separator (horizontal)" });
        list.Add(CreateControl("Separator", "Controls", 6, 200, vertical) with { DisplayName = "Separator (vertical)" });
        list.Add(CreateControl("Slider", "Controls", 0, 0) with { DisplayName = "Slider (horizontal)" });
        list.Add(CreateControl("Slider", "Controls", 20, 140, vertical) with { DisplayName = "Slider (vertical)" });
        list.Add(CreateControl("Spinner", "Controls", 0, 0));
        list.Add(Text("SplitMenuButton", "SplitMenuButton") with { Children = column });
        list.Add(Text("TableColumn", "Column X"));
        list.Add(CreateControl("TableView", "Controls", 200, 200) with { Children = new List<DesignToolboxItem>(Columns("TableColumn")) });
        list.Add(CreateControl("TextArea", "Controls", 200, 200));
        list.Add(CreateControl("TextField", "Controls", 0, 0));
        list.Add(Text("ToggleButton", "ToggleButton"));
        list.Add(Text("TreeTableColumn", "Column X"));
        // Like TableView, it comes with two columns.
        list.Add(CreateControl("TreeTableView", "Controls", 200, 200) with { Children = new List<DesignToolboxItem>(Columns("TreeTableColumn")) });
        list.Add(CreateControl("TreeView", "Controls", 200, 200));
        list.Add(CreateControl("WebView", "Controls", 300, 200));
        // Text files items under Controls, so menu entries move to their own category here.
        list.Add(Text("CheckMenuItem", "Unspecified Action") with { Category = "Menus & Toolbars" });
        // The "*" parent list replaces the one from OnlyIn, and the menu starts with one item.
        list.Add(CreateControl("ContextMenu", "Menus & Toolbars", 0, 0) with
            { Parents = new[] { "*" }, Children = new List<DesignToolboxItem> { Text("MenuItem", "Unspecified Action") } });
        list.Add(CreateControl("CustomMenuItem", "Menus & Toolbars", 0, 0));
        list.Add(Text("Menu", "Unspecified Menu") with { Category = "Menus & Toolbars" });
        // The MenuBar starts with File, Edit and Help menus, each holding one item.
        list.Add(CreateControl("MenuBar", "Menus & Toolbars", 0, 0) with
        {
            Children = new List<DesignToolboxItem>
            {
                Text("Menu", "File") with { Children = new List<DesignToolboxItem> { Text("MenuItem", "Close") } },
                Text("Menu", "Edit") with { Children = new List<DesignToolboxItem> { Text("MenuItem", "Delete") } },
                Text("Menu", "Help") with { Children = new List<DesignToolboxItem> { Text("MenuItem", "About") } },
            },
        });
        list.Add(Text("MenuItem", "Unspecified Action") with { Category = "Menus & Toolbars" });
        list.Add(Text("RadioMenuItem", "Unspecified Action") with { Category = "Menus & Toolbars" });
        list.Add(CreateControl("SeparatorMenuItem", "Menus & Toolbars", 0, 0));
        list.Add(CreateControl("ToolBar", "Menus & Toolbars", 200, 0));
        list.Add(CreateControl("Canvas", "Miscellaneous", 200, 200));
        list.Add(CreateControl("Group", "Miscellaneous", 0, 0));
        list.Add(CreateControl("Region", "Miscellaneous", 100, 100));
        // The width and height are also set as properties, and it starts with an empty Region
        // inside.
        list.Add(CreateControl("SubScene", "Miscellaneous", 200, 200, ("height", N(200)), ("width", N(200))) with
            { Children = new List<DesignToolboxItem> { CreateControl("Region", "Miscellaneous", 0, 0) } });
        list.Add(CreateControl("SwingNode", "Miscellaneous", 0, 0));
        list.Add(Text("Text", "Text") with { Category = "Miscellaneous" });
        // Like ContextMenu, the Tooltip gets the "*" parent list and leaves the Controls category.
        list.Add(Text("Tooltip", "Tooltip") with { Category = "Miscellaneous", Parents = new[] { "*" } });
        // Shapes, and the elements that only go inside a Path.
        list.Add(CreateShape("Arc", ("length", N(270)), ("radiusX", N(100)), ("radiusY", N(100)), ("startAngle", N(45)),
                    ("type", new DesignEnum("ROUND")), ("strokeType", new DesignEnum("INSIDE"))));
        // With no properties, every coordinate of this ArcTo reads as 0 through FormatPathElement.
        list.Add(CreatePathCommand("ArcTo"));
        list.Add(CreateShape("Circle", ("radius", N(100)), ("strokeType", new DesignEnum("INSIDE"))));
        list.Add(CreatePathCommand("ClosePath"));
        list.Add(CreateShape("CubicCurve", ("controlX1", N(-50)), ("controlX2", N(50)), ("controlY1", N(-100)), ("controlY2", N(100)), ("endX", N(150)), ("startX", N(-150))));
        list.Add(CreatePathCommand("CubicCurveTo"));
        list.Add(CreateShape("Ellipse", ("radiusX", N(100)), ("radiusY", N(80)), ("strokeType", new DesignEnum("INSIDE"))));
        list.Add(CreatePathCommand("HLineTo"));
        // Built directly instead of through CreateShape, so a Line has no fill or stroke set; with
        // startX -100 and endX 100 it draws M -100,0 L 100,0.
        list.Add(new DesignToolboxItem("Line", "Line", DesignControlKind.Shape, "Shapes", new DesignSize(0, 0))
            { Properties = new Dictionary<string, DesignValue> { ["endX"] = N(100), ["startX"] = N(-100) } });
        list.Add(CreatePathCommand("LineTo"));
        list.Add(CreatePathCommand("MoveTo"));
        // MoveTo at 0,0, LineTo 100,0, LineTo 50,80 and ClosePath draw M 0,0 L 100,0 L 50,80 Z,
        // the same triangle as the SVGPath entry's content.
        list.Add(CreateShape("Path") with
        {
            // A closed triangle to start from.
            Children = new List<DesignToolboxItem>
            {
                CreatePathCommand("MoveTo"), CreatePathCommand("LineTo", ("x", N(100))),
                CreatePathCommand("LineTo", ("x", N(50)), ("y", N(80))), CreatePathCommand("ClosePath"),
            },
        });
        // Six numbers, three points, in the same comma-separated form that Element writes when it
        // reads a Polygon from a file.
        list.Add(CreateShape("Polygon", ("points", new DesignText("-50.0, 40.0, 50.0, 40.0, 0.0, -60.0"))));
        // The first point is repeated at the end so the open Polyline still looks closed, and its
        // fill is transparent.
        list.Add(CreateShape("Polyline", ("points", new DesignText("-50.0, 40.0, 50.0, 40.0, 0.0, -60.0, -50.0, 40.0")),
                    ("fill", new DesignColor(0, 0, 0, 0, "TRANSPARENT"))));
        list.Add(CreateShape("QuadCurve", ("controlX", N(-50)), ("controlY", N(-100)), ("endX", N(50)), ("startX", N(-50))));
        list.Add(CreatePathCommand("QuadCurveTo"));
        list.Add(CreateShape("Rectangle", ("arcHeight", N(5)), ("arcWidth", N(5)), ("height", N(200)), ("width", N(200)),
                    ("strokeType", new DesignEnum("INSIDE"))));
        list.Add(CreateShape("SVGPath", ("content", new DesignText("M0,0 L100,0 L50,80 Z"))));
        list.Add(CreatePathCommand("VLineTo"));
        // Every chart type from FxmlModel.Charts, sorted ordinally, at 400 by 300 with no starting
        // properties.
        list.AddRange(FxmlModel.Charts.Order(StringComparer.Ordinal).Select(type => new DesignToolboxItem(
            type, type, DesignControlKind.Chart, "Charts", new DesignSize(400, 300))));
        // Three-dimensional nodes: the form only draws them flat.
        list.Add(new DesignToolboxItem("Box", "Box", DesignControlKind.Shape, "3D", new DesignSize(0, 0))
            { Properties = new Dictionary<string, DesignValue> { ["depth"] = N(100), ["height"] = N(100), ["width"] = N(100) } });
        list.Add(new DesignToolboxItem("Cylinder", "Cylinder", DesignControlKind.Shape, "3D", new DesignSize(0, 0))
            { Properties = new Dictionary<string, DesignValue> { ["height"] = N(100), ["radius"] = N(50) } });
        list.Add(new DesignToolboxItem("Sphere", "Sphere", DesignControlKind.Shape, "3D", new DesignSize(0, 0))
            { Properties = new Dictionary<string, DesignValue> { ["radius"] = N(50) } });
        list.Add(CreateControl("MeshView", "3D", 0, 0));
        list.Add(CreateControl("PerspectiveCamera", "3D", 0, 0));
        list.Add(CreateControl("ParallelCamera", "3D", 0, 0));
        list.Add(CreateControl("AmbientLight", "3D", 0, 0));
        list.Add(CreateControl("PointLight", "3D", 0, 0));
        return list;
    }
}
