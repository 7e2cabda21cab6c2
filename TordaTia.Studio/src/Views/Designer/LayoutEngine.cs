namespace TordaTia.Studio.Views.Designer;


using Avalonia;
using TordaTia.Sdk;

/// <summary>
/// The canonical layout engine. It decides where every child goes from nothing but the
/// panel's kind, its parameters, its own content, and its SLOT — never a per-control rule.
/// One pair of passes serves editor, materialization, and any host:
///
///   Measure(element, ambient, available) → Size    — how big each child WANTS to be
///   Arrange(element, ambient, rect)      → element — every child pinned socket-true
///
/// Layout parameters live on the CONTAINER, not on each child. Every layout arm reads
/// <c>DesignLayout</c> and sizes by each child's <c>DesignSlot</c>; a child without a slot
/// lays out with an empty one.
///
/// Nothing mutates the input tree in place: measuring returns facts and arranging returns
/// a NEW tree with every frame assigned. Children of a panel arrive at its ORIGIN and leave
/// at their frame.
/// </summary>
internal static class LayoutEngine
{
    /// <summary>A TabControl's header strip — the same constant the XAML template draws.</summary>
    public const double TabHeader = 24.0;

    /// <summary>Arranges an entire document: the root's children against the root's frame.
    /// Every box in the document leaves with a frame, and the grid/stacks/dock/wrap/flow
    /// really run — so a template that uses layout parameters measures socket-true.</summary>
    public static (DesignDocument Arranged, Dictionary<string, GridLines> Grids) Apply(
        DesignDocument document)
    {
        var grids = new Dictionary<string, GridLines>(StringComparer.Ordinal);
        // A tree with no Layout anywhere comes back untouched, with no frames assigned and no grid
        // lines.
        if (!HasLayout(document.Root)) return (document, grids);

        var root = document.Root;
        // Ambient font resolution lives in Ambient.For.
        var ambient = Ambient.From(document.Font).For(root);
        // The root keeps its own frame; only its children are arranged, so the root's margin and
        // alignment are not applied.
        return (document with { Root = ArrangeChildren(root, ambient,
            new Size(root.Bounds.Width, root.Bounds.Height), grids) }, grids);
    }

    private static bool HasLayout(DesignElement element) => element.Layout is not null || element.Children.Any(HasLayout);

    private static bool IsBar(DesignElement element) => element.Kind is DesignControlKind.Menu or DesignControlKind.ToolBar or DesignControlKind.StatusBar;

    /// <summary>The element's own SlotParams; null-safe so a hand-built element that
    /// skipped it still lays out.</summary>
    private static DesignSlot SlotOf(DesignElement element) => element.Slot ?? NoSlot;
    private static readonly DesignSlot NoSlot = new DesignSlot();

    private static double Horizontal(DesignSpacing spacing) => spacing.Left + spacing.Right;
    private static double Vertical(DesignSpacing spacing) => spacing.Top + spacing.Bottom;

    // MARK: Measure — how big each child wants to be

    /// <summary>The size an element wants, given the room it is offered. Double.Infinity in
    /// <paramref name="available"/> means "as big as you like on that axis" — a stack passes it
    /// down its own axis.</summary>
    internal static Size Measure(DesignElement element, Ambient inherited, Size available)
    {
        var socket = SlotOf(element);
        var margin = socket.Margin;
        var ambient = inherited.For(element);
        // When filling, the fixed size is ignored only for the room offered to the content. The
        // returned size below still reports socket.Width when it is set.
        var fillWidth = socket.PreferredSize && socket.HorizontalAlignment == DesignAlignment.Stretch && !double.IsInfinity(available.Width);
        var fillHeight = socket.PreferredSize && socket.VerticalAlignment == DesignAlignment.Stretch && !double.IsInfinity(available.Height);
        // Infinity minus a margin stays Infinity. Example: available width 200, margins 10 and 10,
        // no Width: the content is offered 180.
        var innerAvailable = new Size(
            (fillWidth ? null : socket.Width) ?? Math.Max(0, available.Width - Horizontal(margin)),
            (fillHeight ? null : socket.Height) ?? Math.Max(0, available.Height - Vertical(margin)));
        var content = Content(element, ambient, innerAvailable);
        return new Size(
            (socket.Width ?? content.Width) + Horizontal(margin),
            (socket.Height ?? content.Height) + Vertical(margin));
    }

    private static Size Content(DesignElement element, Ambient ambient, Size available)
    {
        var layout = element.Layout;
        // A childless container kind still runs its layout arm, so its inset counts; other
        // childless elements, and bars, use their intrinsic size.
        if (layout is null || IsBar(element) || (element.Children.Count == 0 && !IsContainerKind(element.Kind)))
            return Intrinsic(element, ambient);
        var inset = layout.Inset;                 // read once, before the arms read it
        var inner = new Size(Math.Max(0, available.Width - Horizontal(inset)), Math.Max(0, available.Height - Vertical(inset)));
        var children = element.Children;
        var content = layout.Kind switch
        {
            DesignLayoutKind.Stack when layout.Horizontal =>
                ((Func<Size>)(() => { var sizes = children.Select(c => Measure(c, ambient, new Size(double.PositiveInfinity, inner.Height))).ToList(); return new Size(sizes.Sum(s => s.Width) + Gaps(layout, sizes.Count), sizes.Select(s => s.Height).DefaultIfEmpty(0).Max()); }))(),
            DesignLayoutKind.Stack =>
                ((Func<Size>)(() => { var sizes = children.Select(c => Measure(c, ambient, new Size(inner.Width, double.PositiveInfinity))).ToList(); return new Size(sizes.Select(s => s.Width).DefaultIfEmpty(0).Max(), sizes.Sum(s => s.Height) + Gaps(layout, sizes.Count)); }))(),
            DesignLayoutKind.Wrap =>
                Wrap(layout, children.Select(c => Measure(c, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity))).ToList(), inner).Size,
            DesignLayoutKind.TextFlow =>
                TextFlowLayout.Lay(layout, children, ambient, inner.Width, c => Measure(c, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity))).Size,
            DesignLayoutKind.Grid =>
                ((Func<Size>)(() => { var sizes = children.Select(c => Measure(c, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity))).ToList(); var (columns, rows) = GridSizes(layout, children, sizes, new Size(double.PositiveInfinity, double.PositiveInfinity)); return new Size(columns.Sum(), rows.Sum()); }))(),
            DesignLayoutKind.Dock =>
                ((Func<Size>)(() => {
                    // used* hold what the docked edges have consumed so far; width and height hold
                    // the extent reached across them. Example: a Left child 50×20 with Spacing 4,
                    // then a filling Top child 100×30, measure 154×30.
                    var usedWidth = 0.0; var usedHeight = 0.0; var width = 0.0; var height = 0.0;
                    for (var i = 0; i < children.Count; i++)
                    {
                        var child = children[i];
                        var childFill = layout.LastChildFill && i == children.Count - 1;
                        var childRoom = new Size(Math.Max(0, inner.Width - usedWidth), Math.Max(0, inner.Height - usedHeight));
                        var size = Measure(child, ambient, childRoom);
                        // Only Left and Right consume width here; every other dock value counts
                        // against height.
                        var dock = SlotOf(child).Dock;
                        if (dock == DesignDock.Left || dock == DesignDock.Right)
                        {
                            height = Math.Max(height, usedHeight + size.Height);
                            // The filling last child adds no trailing gap.
                            usedWidth += size.Width + (childFill ? 0 : layout.Spacing);
                        }
                        else
                        {
                            width = Math.Max(width, usedWidth + size.Width);
                            usedHeight += size.Height + (childFill ? 0 : layout.LineSpacing);
                        }
                    }
                    return new Size(Math.Max(width, usedWidth), Math.Max(height, usedHeight));
                }))(),
            DesignLayoutKind.UniformGrid =>
                ((Func<Size>)(() => { var sizes = children.Select(c => Measure(c, ambient, inner)).ToList(); return new Size(sizes.Select(s => s.Width).DefaultIfEmpty(0).Max() + 2, sizes.Select(s => s.Height).DefaultIfEmpty(0).Max() + TabHeader + 1); }))(),
            // A canvas claims no content size of its own: its children position themselves.
            DesignLayoutKind.Canvas => new Size(0, 0),
            _ => new Size(
                children.Select(c => c.Bounds.X + c.Bounds.Width).DefaultIfEmpty(0).Max(),
                children.Select(c => c.Bounds.Y + c.Bounds.Height).DefaultIfEmpty(0).Max()),
        };
        // The inset taken off the room is added back, so even an empty arm reports at least the
        // inset.
        return new Size(content.Width + Horizontal(inset), content.Height + Vertical(inset));
    }

    /// <summary>A shape's ORIGIN — the offset from its arranged bounds to its geometry's first
    /// point. A shape arranges at its top-left, but its own path begins wherever its geometry's
    /// bounds do; a canvas adds the origin to the shape's position.</summary>
    internal static Point ShapeOrigin(DesignElement element)
        => element.Kind == DesignControlKind.Shape && BuiltInRenderer.ShapeOf(element) is { } g
            ? g.Bounds.TopLeft
            : default;

    private static bool IsContainerKind(DesignControlKind kind) => kind is DesignControlKind.Panel
        or DesignControlKind.Grid or DesignControlKind.Dock or DesignControlKind.Wrap
        or DesignControlKind.TabControl;

    /// <summary>
    /// n children have n − 1 gaps: three children with Spacing 8 give 16.
    /// </summary>
    private static double Gaps(DesignLayout layout, int count) => count <= 1 ? 0 : layout.Spacing * (count - 1);

    private static Size Intrinsic(DesignElement element, Ambient ambient)
    {
        var text = BuiltInRenderer.Text(element);
        var textSize = BuiltInRenderer.MeasureText(text, ambient);
        // A control's height is floored by its own type size.
        var lineHeight = Math.Max(textSize.Height, ambient.Pixels * 1.33);
        switch (element.Kind)
        {
            case DesignControlKind.Button: return new Size(textSize.Width + 20, lineHeight + 10);
            // The guarded Label case must stay ahead of the plain Label case, or it never matches.
            case DesignControlKind.Label when element.Type == "Label": return new Size(textSize.Width + 10, lineHeight + 10);
            case DesignControlKind.Label:
            case DesignControlKind.TextBlock: return new Size(textSize.Width, lineHeight);
            case DesignControlKind.CheckBox: return new Size(Math.Max(textSize.Width, 20) + 10, lineHeight + 8);
            case DesignControlKind.ComboBox or DesignControlKind.DateTimePicker: return new Size(Math.Max(textSize.Width, 40) + 30, lineHeight + 8);
            case DesignControlKind.NumericUpDown: return new Size(Math.Max(textSize.Width, 30) + 30, lineHeight + 8);
            case DesignControlKind.Slider:
            case DesignControlKind.ProgressBar: return new Size(textSize.Width + 20, Math.Max(lineHeight, 16));
            case DesignControlKind.ListView:
            case DesignControlKind.DataGrid:
            case DesignControlKind.PngImage: return new Size(100, 60);
            case DesignControlKind.MediaPlayer: return new Size(200, 100);
            case DesignControlKind.Swatch: return new Size(100, 60);
            case DesignControlKind.HorizontalRule: return new Size(100, 12);
            case DesignControlKind.VerticalRule: return new Size(100, 22);
            case DesignControlKind.Menu: return new Size(BarWidth(element, ambient), lineHeight + 4);
            case DesignControlKind.ToolBar: return new Size(BarWidth(element, ambient), lineHeight + 10);
            case DesignControlKind.StatusBar: return new Size(BarWidth(element, ambient), lineHeight + 8);
            case DesignControlKind.GlyphIcon: return new Size(17, 17);
            case DesignControlKind.Ellipse: return new Size(5, 5);    // pinpoint lights / dots
            case DesignControlKind.Segment: return new Size(2, 2);    // bevel bends
            // A shape's own drawing is the natural size: the box fits the geometry's
            // bounds, one source of truth — ShapeOf — with the renderer.
            case DesignControlKind.Shape:
                // A shape with no geometry has a zero size.
                return BuiltInRenderer.ShapeOf(element) is { } g ? g.Bounds.Size : default;
            case DesignControlKind.SchemaMap: return new Size(400, 300);    // graph viewport default size
            // Containers reserve no intrinsic size themselves.
            case DesignControlKind.Panel or DesignControlKind.Grid or DesignControlKind.Dock or DesignControlKind.Wrap or DesignControlKind.TabControl: return new Size(0, 0);
            default: return new Size(100, 30);
        }
    }

    /// <summary>
    /// Each item is its text width plus 12, measured with its own ambient, plus 4 overall. Example:
    /// item texts 30 and 40 give 98.
    /// </summary>
    private static double BarWidth(DesignElement bar, Ambient ambient)
        => bar.Children.Sum(item => BuiltInRenderer.MeasureText(BuiltInRenderer.Text(item), ambient.For(item)).Width + 12) + 4;

    // MARK: Arrange — every child leaves with a frame

    private static DesignElement Arrange(DesignElement element, Ambient inherited, Rect room,
        Dictionary<string, GridLines> grids)
    {
        var socket = SlotOf(element);
        var margin = socket.Margin;
        var outer = new Rect(room.X + margin.Left, room.Y + margin.Top,
            Math.Max(0, room.Width - Horizontal(margin)), Math.Max(0, room.Height - Vertical(margin)));
        // Measure gets the whole room, margin included, so its result carries the margin, and the
        // next two lines take it back off.
        var natural = Measure(element, inherited, room.Size);
        var width = Math.Max(0, natural.Width - Horizontal(margin));
        var height = Math.Max(0, natural.Height - Vertical(margin));
        var horizontal = socket.HorizontalAlignment == DesignAlignment.Stretch;
        var vertical = socket.VerticalAlignment == DesignAlignment.Stretch;
        // A fixed Width wins unless the slot is PreferredSize and Stretch. It is not clamped to
        // the room, so it can overflow, and a Center or End offset then goes negative.
        var innerWidth = socket.Width is { } fixedWidth && !(socket.PreferredSize && horizontal) ? fixedWidth : (horizontal ? outer.Width : Math.Min(width, outer.Width));
        var innerHeight = socket.Height is { } fixedHeight && !(socket.PreferredSize && vertical) ? fixedHeight : (vertical ? outer.Height : Math.Min(height, outer.Height));
        var x = outer.X + Offset(socket.HorizontalAlignment, outer.Width - innerWidth);
        var y = outer.Y + Offset(socket.VerticalAlignment, outer.Height - innerHeight);
        var arranged = element with
        {
            Bounds = new DesignRect(Math.Round(x), Math.Round(y), Math.Round(innerWidth), Math.Round(innerHeight)),
        };
        // Children arrange against the rounded frame, so they never see fractional parent sizes.
        return ArrangeChildren(arranged, inherited.For(element), new Size(arranged.Bounds.Width, arranged.Bounds.Height), grids);
    }

    /// <summary>
    /// Stretch falls into the default arm, where free is always 0 because the size equals the room.
    /// </summary>
    private static double Offset(DesignAlignment alignment, double free) => alignment switch
    {
        DesignAlignment.Start => 0,
        DesignAlignment.End => free,
        _ => free / 2,
    };

    /// <summary>Arranges an element's children inside its own frame. A container without a
    /// layout keeps its children's frames and only arranges beneath them.</summary>
    private static DesignElement ArrangeChildren(DesignElement element, Ambient ambient, Size size,
        Dictionary<string, GridLines> grids)
    {
        // Bars keep their children's frames, and nothing beneath them is arranged.
        if (element.Children.Count == 0 || IsBar(element)) return element;
        var layout = element.Layout;
        // Each child keeps its own frame and arranges its children against its own size.
        if (layout is null || layout.Kind == DesignLayoutKind.None)
            return element with
            {
                Children = [.. element.Children.Select(c => ArrangeChildren(c, ambient.For(c), new Size(c.Bounds.Width, c.Bounds.Height), grids))],
            };
        var inset = layout.Inset;
        // THE INSET RULE: children arrange at the ORIGIN of the region inside
        // the inset — and so does measurement: every `room` below is this same zero-based
        // region, whatever the container's own frame.
        var client = new Rect(inset.Left, inset.Top,
            Math.Max(0, size.Width - Horizontal(inset)), Math.Max(0, size.Height - Vertical(inset)));
        var children = element.Children;
        var arranged = new List<DesignElement>(children.Count);
        switch (layout.Kind)
        {
            case DesignLayoutKind.Stack:
                {
                    var intrinsic = children.Select(c => Measure(c, ambient, layout.Horizontal
                        ? new Size(double.PositiveInfinity, client.Height)
                        : new Size(client.Width, double.PositiveInfinity))).ToList();
                    var used = intrinsic.Sum(s => layout.Horizontal ? s.Width : s.Height) + Gaps(layout, intrinsic.Count);
                    var remainder = Math.Max(0, (layout.Horizontal ? client.Width : client.Height) - used);
                    // ContentAlignment only spends leftover room; overflow leaves remainder 0 and
                    // starts at the origin. Example: client height 100, children 20 and 30,
                    // Spacing 10 give used 60, and Center starts at 20.
                    var cursor = (layout.Horizontal ? client.X : client.Y)
                        + (layout.ContentAlignment == DesignAlignment.Center ? remainder / 2
                        : layout.ContentAlignment == DesignAlignment.End ? remainder : 0);
                    for (var i = 0; i < children.Count; i++)
                    {
                        var child = children[i];
                        var measured = intrinsic[i];
                        // Each child gets the full cross axis of the client and exactly its
                        // measured length along the stack.
                        var room = layout.Horizontal
                            ? new Rect(cursor, client.Y, measured.Width, client.Height)
                            : new Rect(client.X, cursor, client.Width, measured.Height);
                        arranged.Add(Arrange(child, ambient, room, grids));
                        cursor += (layout.Horizontal ? measured.Width : measured.Height) + layout.Spacing;
                    }
                    break;
                }
            case DesignLayoutKind.Canvas:
                // A canvas child's room sits at its Left/Top (0 when unset) plus its shape origin,
                // sized at its natural size. That size includes the margin, which Arrange then
                // applies inside the room.
                foreach (var child in children) { var size2 = Measure(child, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity)); var socket = SlotOf(child); var shapeOrigin = ShapeOrigin(child); arranged.Add(Arrange(child, ambient, new Rect(client.X + (socket.Left ?? 0) + shapeOrigin.X, client.Y + (socket.Top ?? 0) + shapeOrigin.Y, size2.Width, size2.Height), grids)); }
                break;
            case DesignLayoutKind.TextFlow:
                {
                    var (_, placements) = TextFlowLayout.Lay(layout, children, ambient, client.Width,
                        c => Measure(c, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity)));
                    for (var i = 0; i < children.Count; i++)
                    {
                        // Placements are relative to the client and must come in the same count
                        // and order as the children.
                        var room = placements[i].Bounds.Translate(new Vector(client.X, client.Y));
                        var fragments = placements[i].Fragments;
                        arranged.Add(fragments is null
                            ? Arrange(children[i], ambient, room, grids)
                            : children[i] with { Bounds = new DesignRect(room.X, room.Y, room.Width, room.Height), Fragments = fragments });
                    }
                    break;
                }
            case DesignLayoutKind.Wrap:
                {
                    var sizes = children.Select(c => Measure(c, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity))).ToList();
                    var rooms = Wrap(layout, sizes, client.Size).Rooms;
                    for (var i = 0; i < children.Count; i++)
                        arranged.Add(Arrange(children[i], ambient, rooms[i].Translate(new Vector(client.X, client.Y)), grids));
                    break;
                }
            case DesignLayoutKind.Grid:
                {
                    var sizes = children.Select(c => Measure(c, ambient, new Size(double.PositiveInfinity, double.PositiveInfinity))).ToList();
                    // The finite client lets star tracks divide the room; measuring passes
                    // Infinity instead, so there star tracks hug content.
                    var (columns, rows) = GridSizes(layout, children, sizes, client.Size);
                    var x = Starts(client.X, columns);
                    var y = Starts(client.Y, rows);
                    // Grid lines are recorded only for explicit definitions and are keyed by Id,
                    // so a repeated Id keeps the last grid arranged.
                    if (layout.Columns.Count > 0 || layout.Rows.Count > 0)
                        grids[element.Id] = new GridLines(x, y);
                    foreach (var child in children)
                    {
                        var place = SlotOf(child);
                        var (column, columnSpan) = Cell(place.Column, place.ColumnSpan, columns.Count);
                        var (row, rowSpan) = Cell(place.Row, place.RowSpan, rows.Count);
                        var room = new Rect(x[column], y[row], x[column + columnSpan] - x[column], y[row + rowSpan] - y[row]);
                        arranged.Add(Arrange(child, ambient, room, grids));
                    }
                    break;
                }
            case DesignLayoutKind.Dock:
                {
                    var remaining = client;
                    for (var i = 0; i < children.Count; i++)
                    {
                        var child = children[i];
                        // A filling last child takes everything still remaining, and the loop ends
                        // with it.
                        if (layout.LastChildFill && i == children.Count - 1) { arranged.Add(Arrange(child, ambient, remaining, grids)); break; }
                        // Each docked child is measured against what earlier children left, as the
                        // measure pass does.
                        var wanted = Measure(child, ambient, remaining.Size);
                        Rect room;
                        // The default arm docks Left, and it also takes any dock value other than
                        // Top, Bottom or Right.
                        switch (SlotOf(child).Dock)
                        {
                            case DesignDock.Top:
                                room = new Rect(remaining.X, remaining.Y, remaining.Width, Math.Min(wanted.Height, remaining.Height));
                                // Top example: remaining 0,0,200×100, wanted height 30,
                                // LineSpacing 5 give room 0,0,200×30 and remaining y 35, height
                                // 65. The gap never pushes the edge past the bottom.
                                var edgeTop = Math.Min(remaining.Bottom, room.Bottom + layout.LineSpacing);
                                remaining = new Rect(remaining.X, edgeTop, remaining.Width, Math.Max(0, remaining.Bottom - edgeTop));
                                break;
                            case DesignDock.Bottom:
                                room = new Rect(remaining.X, Math.Max(remaining.Y, remaining.Bottom - wanted.Height), remaining.Width, Math.Min(wanted.Height, remaining.Height));
                                // The room left above ends one LineSpacing above this child and
                                // never goes negative.
                                remaining = new Rect(remaining.X, remaining.Y, remaining.Width, Math.Max(0, room.Y - layout.LineSpacing - remaining.Y));
                                break;
                            case DesignDock.Right:
                                room = new Rect(Math.Max(remaining.X, remaining.Right - wanted.Width), remaining.Y, Math.Min(wanted.Width, remaining.Width), remaining.Height);
                                remaining = new Rect(remaining.X, remaining.Y, Math.Max(0, room.X - layout.Spacing - remaining.X), remaining.Height);
                                break;
                            default:
                                room = new Rect(remaining.X, remaining.Y, Math.Min(wanted.Width, remaining.Width), remaining.Height);
                                var edgeLeft = Math.Min(remaining.Right, room.Right + layout.Spacing);
                                remaining = new Rect(edgeLeft, remaining.Y, Math.Max(0, remaining.Right - edgeLeft), remaining.Height);
                                break;
                        }
                        arranged.Add(Arrange(child, ambient, room, grids));
                    }
                    break;
                }
            case DesignLayoutKind.UniformGrid:
                {
                    // These constants mirror the measure arm's +2 and TabHeader + 1: every child
                    // gets the same page below the header strip, one pixel in from the left, right
                    // and bottom.
                    var page = new Rect(client.X + 1, client.Y + TabHeader, Math.Max(0, client.Width - 2), Math.Max(0, client.Height - TabHeader - 1));
                    arranged.AddRange(children.Select(c => Arrange(c, ambient, page, grids)));
                    break;
                }
        }
        return element with { Children = arranged };
    }

    /// <summary>
    /// The result has one more mark than sizes: origin 10 with sizes 50 and 30 gives 10, 60, 90,
    /// the last being the axis end.
    /// </summary>
    private static List<double> Starts(double origin, IReadOnlyList<double> sizes)
    {
        var starts = new List<double>(sizes.Count + 1) { origin };
        foreach (var size in sizes) starts.Add(starts[^1] + size);
        return starts;
    }

    private static (int Index, int Span) Cell(int index, int span, int count)
    {
        // count must be at least 1, because Math.Clamp throws when min exceeds max; GridSizes
        // always supplies one implicit track. Example: count 3, index 5, span 2 gives index 2,
        // span 1.
        index = Math.Clamp(index, 0, count - 1);
        return (index, Math.Clamp(span, 1, count - index));
    }

    /// <summary>The grid's actual column widths and row heights — what both the measure and
    /// the arrange passes lay the lines out with, and what the designer paints as its ruled
    /// lines. An undefined axis is one implicit STAR column / row, as the renderer draws it.</summary>
    private static (List<double> Columns, List<double> Rows) GridSizes(DesignLayout layout,
        IReadOnlyList<DesignElement> children, IReadOnlyList<Size> measured, Size available)
    {
        IReadOnlyList<DesignGridLength> columns = layout.Columns.Count > 0 ? layout.Columns : [DesignGridLength.Star];
        IReadOnlyList<DesignGridLength> rows = layout.Rows.Count > 0 ? layout.Rows : [DesignGridLength.Star];
        return (Sizes(columns, i => ContentSize(children, measured, columns.Count, column: true, i), available.Width),
            Sizes(rows, i => ContentSize(children, measured, rows.Count, column: false, i), available.Height));
    }

    /// <summary>The widest or tallest an Auto-track child makes its track: the largest
    /// single-track child the track holds — spanning children don't claim one of their own.</summary>
    private static double ContentSize(IReadOnlyList<DesignElement> children, IReadOnlyList<Size> measured, int count, bool column, int index)
    {
        var size = 0.0;
        for (var i = 0; i < children.Count; i++)
        {
            var placed = SlotOf(children[i]);
            var (at, span) = column
                ? Cell(placed.Column, placed.ColumnSpan, count)
                : Cell(placed.Row, placed.RowSpan, count);
            // Children clamped into range count toward the last track; spanning children are
            // skipped.
            if (at == index && span == 1)
                size = Math.Max(size, column ? measured[i].Width : measured[i].Height);
        }
        return size;
    }

    private static List<double> Sizes(IReadOnlyList<DesignGridLength> definitions,
        Func<int, double> content, double available)
    {
        var sizes = new double[definitions.Count];
        double used = 0, weight = 0;
        for (var i = 0; i < definitions.Count; i++)
        {
            var definition = definitions[i];
            switch (definition.Unit)
            {
                case DesignGridUnit.Auto:
                    sizes[i] = content(i);
                    used += sizes[i];
                    break;
                case DesignGridUnit.Pixel:
                    sizes[i] = definition.Value;
                    used += sizes[i];
                    break;
                default:
                    // Star weights below zero count as zero.
                    weight += Math.Max(0, definition.Value);
                    break;
            }
        }

        // Star columns share what the fixed ones left by weight. Unfenced (Infinity) a star
        // takes its Auto content and the grid hugs it.
        for (var i = 0; i < definitions.Count; i++)
            if (definitions[i].Unit == DesignGridUnit.Star)
                sizes[i] = double.IsInfinity(available) || weight <= 0 ? content(i) : Math.Max(0, available - used) * Math.Max(0, definitions[i].Value) / weight;
        return sizes.ToList();
    }

    private static (List<Rect> Rooms, Size Size) Wrap(DesignLayout layout, IReadOnlyList<Size> sizes, Size available)
    {
        // A uniform item set is tiled on both axes: one tile size, measured once and
        // applied to every child.
        if (layout.UniformItems && sizes.Count > 0)
        {
            var tile = new Size(
                layout.TileWidth ?? sizes.Max(s => s.Width),
                layout.TileHeight ?? sizes.Max(s => s.Height));
            // TileWidth and TileHeight override the largest measured child on their own axis.
            sizes = [.. sizes.Select(_ => tile)];
        }

        var rooms = new List<Rect>(sizes.Count);
        var limit = layout.Horizontal ? available.Width : available.Height;
        double across = 0, longest = 0;
        var line = new List<(double Along, double Length, double Across)>();
        void Place()
        {
            if (line.Count == 0) return;
            var length = line[^1].Along + line[^1].Length;
            var lineAcross = line.Max(item => item.Across);
            // An unbounded axis cannot be aligned, so each line starts at 0 there.
            var start = double.IsInfinity(limit) ? 0 : (layout.ContentAlignment == DesignAlignment.Center ? Math.Max(0, limit - length) / 2
                : layout.ContentAlignment == DesignAlignment.End ? Math.Max(0, limit - length) : 0);
            foreach (var item in line)
                rooms.Add(layout.Horizontal
                    ? new Rect(start + item.Along, across, item.Length, lineAcross)
                    : new Rect(across, start + item.Along, lineAcross, item.Length));
            longest = Math.Max(longest, length);
            across += lineAcross;
            line.Clear();
        }
        foreach (var size in sizes)
        {
            var length = layout.Horizontal ? size.Width : size.Height;
            var cross = layout.Horizontal ? size.Height : size.Width;
            var along = line.Count == 0 ? 0 : line[^1].Along + line[^1].Length + layout.Spacing;
            // The first item on a line is always placed, even if it alone passes the limit; a line
            // breaks only when a later item would end past it. Example: limit 100, lengths 40, 40,
            // 40 and Spacing 10 give along 0, 50 and then 100, so the third item opens a new line
            // after a LineSpacing gap.
            if (line.Count > 0 && along + length > limit) { Place(); across += layout.LineSpacing; along = 0; }
            line.Add((along, length, cross));
        }
        Place();

        // A line's height is its tallest item; the lines as a whole align on the cross axis.
        var remainder = layout.Horizontal ? available.Height : available.Width;
        // Lines shift on the cross axis only when it is finite. The returned size excludes this
        // shift.
        var crossStart = double.IsInfinity(remainder) ? 0 : (layout.CrossAlignment == DesignAlignment.Center ? Math.Max(0, remainder - across) / 2
            : layout.CrossAlignment == DesignAlignment.End ? Math.Max(0, remainder - across) : 0);
        if (crossStart > 0)
            for (var i = 0; i < rooms.Count; i++) rooms[i] = rooms[i].Translate(layout.Horizontal ? new Vector(0, crossStart) : new Vector(crossStart, 0));
        // No trailing LineSpacing follows the last line, because Place adds none.
        return (rooms, layout.Horizontal ? new Size(longest, across) : new Size(across, longest));
    }

    /// <summary>The ruled measurements an arranged grid exposes to the designer — the cumulative
    /// start of every column and every row, with the last mark telling where each axis ends.
    /// Only a grid with explicit definitions records them.</summary>
    internal sealed record GridLines(IReadOnlyList<double> Columns, IReadOnlyList<double> Rows);
}
