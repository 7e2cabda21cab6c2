using System.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// An FXML document as a tree of <see cref="TordaTia.Sdk.MarkupElement"/>, with
/// every node indexed by its <c>fx:id</c> or, lacking one, a generated <c>#Type</c> id,
/// and the tables of FXML node kinds the designer works from.
/// </summary>
internal sealed class FxmlModel
{
    public FxmlModel(string text)
    {
        Root = Markup.Parse(text);
        Controller = Root["fx:controller"];

        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        Register(Root, root: true, ref counts);
    }

    public TordaTia.Sdk.MarkupElement Root { get; }

    /// <summary>Elements by their <c>fx:id</c>, or by a generated <c>#Type</c> id when they have none.</summary>
    public Dictionary<string, TordaTia.Sdk.MarkupElement> ById { get; } = new(StringComparer.Ordinal);

    /// <summary>The inverse: each element's id.</summary>
    public Dictionary<TordaTia.Sdk.MarkupElement, string> IdOf { get; } = [];

    public string Controller { get; }

    /// <summary>Whether an element's name begins with a capital — an FXML node rather than a property holder.</summary>
    public static bool IsNode(TordaTia.Sdk.MarkupElement element) =>
        element.LocalName.Length > 0 && char.IsUpper(element.LocalName[0]) && !element.LocalName.Contains('.');

    internal static readonly string[] ChildProperties =
        ["children", "items", "tabs", "panes", "menus", "buttons", "content", "root",
         "top", "bottom", "left", "right", "center"];

    private static readonly string[] MenuItems =
        ["Menu", "MenuItem", "CheckMenuItem", "RadioMenuItem", "SeparatorMenuItem", "CustomMenuItem"];

    internal static readonly string[] PathElements =
        ["MoveTo", "LineTo", "HLineTo", "VLineTo", "QuadCurveTo", "CubicCurveTo", "ArcTo", "ClosePath"];

    internal static readonly HashSet<string> Shapes = new(StringComparer.Ordinal)
        { "Rectangle", "Circle", "Ellipse", "Line", "Polygon", "Polyline", "Arc",
          "QuadCurve", "CubicCurve", "SVGPath", "Path" };

    /// <summary>
    /// DesignChildren drops these and UnseenChildren returns them, so Register still gives them
    /// ids.
    /// </summary>
    internal static readonly HashSet<string> Unseen = new(StringComparer.Ordinal)
        { "PerspectiveCamera", "ParallelCamera", "AmbientLight", "PointLight" };

    internal static readonly HashSet<string> Charts = new(StringComparer.Ordinal)
        { "AreaChart", "BarChart", "BubbleChart", "LineChart", "PieChart", "ScatterChart",
          "StackedAreaChart", "StackedBarChart" };

    /// <summary>
    /// Holds every name in Shapes, Charts and Unseen as well.
    /// </summary>
    public static readonly HashSet<string> NotControls = new(StringComparer.Ordinal)
        { "VBox", "HBox", "GridPane", "BorderPane", "AnchorPane", "Pane", "StackPane", "FlowPane",
          "TilePane", "TextFlow", "Group", "Region", "ImageView", "MediaView", "WebView", "Text",
          "Canvas", "Rectangle", "Circle", "Ellipse", "Line", "Polygon", "Polyline", "Arc",
          "QuadCurve", "CubicCurve", "SVGPath", "Path", "AreaChart", "BarChart", "BubbleChart",
          "LineChart", "PieChart", "ScatterChart", "StackedAreaChart", "StackedBarChart",
          "SubScene", "SwingNode", "Box", "Cylinder", "Sphere", "MeshView", "PerspectiveCamera",
          "ParallelCamera", "AmbientLight", "PointLight" };

    /// <summary>The property element a node of this type holds its children in.</summary>
    public static string ChildHolder(string type) => type switch
    {
        "TabPane" => "tabs",
        "Accordion" => "panes",
        "ButtonBar" => "buttons",
        "Tab" or "ScrollPane" or "TitledPane" or "DialogPane" => "content",
        "ToolBar" or "SplitPane" or "MenuButton" or "Menu" or "SplitMenuButton" or "ContextMenu" => "items",
        "CustomMenuItem" => "content",
        "SubScene" => "root",
        "Path" => "elements",
        "TableView" or "TreeTableColumn" or "TableColumn" or "TreeTableView" => "columns",
        "MenuBar" => "menus",
        _ => "children",
    };

    /// <summary>The property a node of this type is attached to its owner through, or null.</summary>
    public static string AttachedProperty(string type) => type switch
    {
        "ContextMenu" => "contextMenu",
        "Tooltip" => "tooltip",
        _ => null,
    };

    /// <summary>The nodes set on this node through a <c>contextMenu</c> or <c>tooltip</c> property element.</summary>
    public static IEnumerable<TordaTia.Sdk.MarkupElement> Attached(TordaTia.Sdk.MarkupElement node) =>
        from child in node.Children
        where child.LocalName is "contextMenu" or "tooltip"
        from grand in child.Children
        where IsNode(grand)
        select grand;

    /// <summary>
    /// The only node types a container of this type holds, or null when it
    /// holds any node.
    /// </summary>
    public static IReadOnlyList<string> Holds(string type) => type switch
    {
        "TabPane" => ["Tab"],
        "Accordion" => ["TitledPane"],
        "TableView" or "TableColumn" => ["TableColumn"],
        "TreeTableView" or "TreeTableColumn" => ["TreeTableColumn"],
        "MenuBar" => ["Menu"],
        "ContextMenu" or "Menu" or "MenuButton" or "SplitMenuButton" => MenuItems,
        "Path" => PathElements,
        _ => null,
    };

    /// <summary>The containers a node of this type can only be placed in, or none when it goes anywhere.</summary>
    public static IReadOnlyList<string> OnlyIn(string type)
    {
        // Only tabs, table columns, menu items and path elements are restricted. Every other type
        // returns an empty list.
        if (type is not ("Tab" or "TableColumn" or "TreeTableColumn")
            && !MenuItems.Contains(type) && !PathElements.Contains(type))
            return [];

        var list = new List<string>();
        // Every name here must have a non-null Holds, or Contains would throw. For example,
        // OnlyIn("Menu") gives MenuBar, Menu, MenuButton, SplitMenuButton, ContextMenu.
        list.AddRange(new[] { "TabPane", "TableView", "TableColumn", "TreeTableView", "TreeTableColumn",
            "MenuBar", "Menu", "MenuButton", "SplitMenuButton", "ContextMenu", "Path" }
            .Where(p => Holds(p).Contains(type)));
        return list;
    }

    public static IEnumerable<TordaTia.Sdk.MarkupElement> DesignChildren(TordaTia.Sdk.MarkupElement element)
    {
        // The items inside these are not walked, so Register indexes only their attached nodes and
        // cameras or lights.
        if (element.LocalName is "Menu" or "MenuButton" or "SplitMenuButton" or "ContextMenu" or
            "ListView" or "ComboBox" or "ChoiceBox")
            return [];

        // Only nodes inside the columns element count for tables. Other children are ignored.
        if (element.LocalName is "TableView" or "TreeTableView" or "TableColumn" or "TreeTableColumn")
        {
            var columns = new List<TordaTia.Sdk.MarkupElement>();
            columns.AddRange(element.Children.Where(c => c.LocalName == "columns")
                .SelectMany(c => c.Children.Where(IsNode)));
            return columns;
        }

        var children = new List<TordaTia.Sdk.MarkupElement>();
        // A BorderPane is read only through its five region properties, in this order. Other types
        // use ChildProperties and then direct node children.
        foreach (string property in element.LocalName == "BorderPane"
            ? new[] { "top", "bottom", "left", "right", "center" }
            : ChildProperties)
            foreach (var holder in element.Children.Where(c => c.LocalName == property))
                children.AddRange(holder.Children.Where(IsNode));

        children.AddRange(element.Children.Where(IsNode));
        // Cameras and lights are removed from both sources at the end.
        return children.Where(c => !Unseen.Contains(c.LocalName));
    }

    /// <summary>
    /// The cameras and lights, directly or inside a child property element, that
    /// <see cref="DesignChildren"/> leaves out.
    /// </summary>
    public static IEnumerable<TordaTia.Sdk.MarkupElement> UnseenChildren(TordaTia.Sdk.MarkupElement element) =>
        ChildProperties.SelectMany(p => element.Children.Where(c => c.LocalName == p))
        .SelectMany(h => h.Children)
        .Concat(element.Children)
        .Where(c => IsNode(c) && Unseen.Contains(c.LocalName));

    /// <summary>
    /// Null means the type has no size attribute on that axis. Text has a width only.
    /// </summary>
    public static (string Width, string Height) SizeAttributes(string type) => type switch
    {
        "ImageView" or "MediaView" => ("fitWidth", "fitHeight"),
        "Text" => ("wrappingWidth", null),
        "Rectangle" or "Canvas" or "SubScene" => ("width", "height"),
        "QuadCurve" or "Line" or "Path" or "Circle" or "Polyline" or "Group" or "Ellipse" or
            "Polygon" or "SVGPath" or "Arc" or "CubicCurve" => (null, null),
        "SwingNode" or "Sphere" or "Cylinder" or "MeshView" or "Box" or "PointLight" or
            "PerspectiveCamera" or "ParallelCamera" or "AmbientLight" => (null, null),
        _ => ("prefWidth", "prefHeight"),
    };

    /// <summary>The property element holding this node, or null when its parent is a node or it is the root.</summary>
    public static TordaTia.Sdk.MarkupElement Holder(TordaTia.Sdk.MarkupElement node)
    {
        // With VBox > children > Button, Holder(Button) is children and ParentNode(Button) is the
        // VBox.
        if (node.Parent is { } parent && !IsNode(parent))
            return parent;
        return null;
    }

    /// <summary>
    /// Without a holder the parent is a node itself, or null at the root.
    /// </summary>
    public static TordaTia.Sdk.MarkupElement ParentNode(TordaTia.Sdk.MarkupElement node) =>
        Holder(node)?.Parent ?? node.Parent;

    private void Register(TordaTia.Sdk.MarkupElement element, bool root, ref Dictionary<string, int> counts)
    {
        // A missing or already-used fx:id gets a generated id. The root gets "#VBox" with no
        // number and does not count. Later elements get "#Button1", "#Button2" from one count per
        // type.
        string id = element["fx:id"];
        if (id is null || ById.ContainsKey(id))
            id = root ? "#" + element.LocalName
                : $"#{element.LocalName}{counts[element.LocalName] = counts.GetValueOrDefault(element.LocalName) + 1}";

        ById[id] = element;
        IdOf[element] = id;

        // A pre-order walk, so numbers follow this order: design children, then attached nodes,
        // then cameras and lights.
        foreach (var child in DesignChildren(element).Concat(Attached(element)).Concat(UnseenChildren(element)))
            Register(child, root: false, ref counts);
    }

    /// <summary>The element with this id, or null.</summary>
    public TordaTia.Sdk.MarkupElement Find(string id) => ById.GetValueOrDefault(id);
}
