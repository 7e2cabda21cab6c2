using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views.Designer;

/// <summary>The design canvas: the document's element tree, laid out by LayoutEngine and drawn by BuiltInRenderer (or from the build's live drawing), selectable by clicking and movable by dragging, resizable by its handles and nudged with the arrow keys (Shift resizes). Every edit is represented as DesignEdit values and raised through EditRequested; this control never mutates the document itself — the host applies the edits and then sets Document. A double click activates the element under the pointer.</summary>
internal sealed class DesignSurface : Control
{
  /// <summary>The room kept around the form on the surface; the form's frame is placed at (Gutter, Gutter).</summary>
  public const double Gutter = 24;

  private const double TrayGap = 20;
  private const double TrayHeight = 40;
  private const double TrayItemWidth = 140;

  /// <summary>
  /// Used for the snap guides, the drop outline, the rubber band and the tray icons.
  /// </summary>
  private static readonly IBrush GuideBrush = new SolidColorBrush(Color.FromRgb(47, 127, 95));

  /// <summary>Fired when the element under a click changes (null for empty surface).</summary>
  public event Action<DesignElement?>? SelectionChanged;

  /// <summary>Fired with the edits of one user action (a move, a resize or a delete) for the host to apply.</summary>
  public event Action<IReadOnlyList<DesignEdit>>? EditRequested;

  /// <summary>Fired for Ctrl+Z (true) and Ctrl+Y (false) so the shell can undo or redo the whole file.</summary>
  public event Action<bool>? UndoRequested;

  /// <summary>The drawing the build produced of the element view, with the bounds each element was drawn at. Null until a build has succeeded; the surface then draws from its own model instead.</summary>
  internal LiveDrawing? Live
  {
    get => _live;
    set
    {
      _live = value;
      Relayout();
      InvalidateMeasure();
      InvalidateVisual();
    }
  }
  private LiveDrawing? _live;

  /// <summary>Lays the element tree out (LayoutEngine) to get the positions the surface draws, hit-tests and snaps by.</summary>
  private void Relayout()
  {
    if (_document is not null)
    {
      var (laidOut, grids) = LayoutEngine.Apply(_document);
      _laidOut = laidOut;
      _grids = grids;
    }
    else
    {
      _laidOut = null;
      _grids = [];
    }

    // Where a live drawing exists, its measured bounds and gridlines replace the computed ones, so the chrome follows the pixels.
    if (_laidOut is not null && Live is { } live)
    {
      // The root gets a rect at (0, 0) because the live bounds are in the image's space, and the
      // image is drawn at the top-left of the root's client area. Each child's live rect is then
      // made relative to its parent's live rect.
      _laidOut = _laidOut with { Root = WithLiveBounds(_laidOut.Root, new Avalonia.Rect(0, 0, _laidOut.Root.Bounds.Width, _laidOut.Root.Bounds.Height), live) };
      // A copy is written to, so the gridline dictionary LayoutEngine returned is left unchanged.
      // Live gridlines override computed ones by element id.
      _grids = new Dictionary<string, LayoutEngine.GridLines>(_grids);
      foreach (var (id, lines) in live.Grids)
        _grids[id] = lines;
    }

    Replace();
  }

  /// <summary>Gives an element's children their bounds from a drawing, relative to the element.</summary>
  private static DesignElement WithLiveBounds(DesignElement element, Avalonia.Rect elementRect, LiveDrawing live)
  {
    // Only the copy gets the new Children; the element passed in keeps its own list. A child with
    // no live bounds keeps its model bounds, and its subtree is left as laid out.
    var bounds = element with { };
    bounds.Children = [.. element.Children.Select(child => live.Bounds.TryGetValue(child.Id, out var childRect)
      ? WithLiveBounds(child with { Bounds = new DesignRect(childRect.X - elementRect.X, childRect.Y - elementRect.Y, childRect.Width, childRect.Height) }, childRect, live)
      : child)];
    return bounds;
  }

  /// <summary>Fired when an element is double-clicked.</summary>
  public event Action<DesignElement>? ElementActivated;

  /// <summary>Gridlines of every element laid out as a grid, by element id.</summary>
  private Dictionary<string, LayoutEngine.GridLines> _grids = [];

  /// <summary>Fired when the pending toolbox tool is used or cleared, so the host can un-press the toolbox button.</summary>
  public event Action? ToolUsed;

  /// <summary>Turns a control's type name into the stem of a new element's id; by default the last segment of the type with a lower-case first letter.</summary>
  public Func<string, string> NameStem { get; set; } = type => char.ToLowerInvariant(type.Split('.')[^1][0]) + type.Split('.')[^1][1..];

  /// <summary>Ties the copy buffer to the owner of this surface: Paste only accepts a copy made under the same scope.</summary>
  public string ClipboardScope { get; set; } = "";

  public DesignSurface()
  {
    ClipToBounds = true;
    // Focus is taken on every press, so the arrow, Delete and clipboard keys reach OnKeyDown.
    Focusable = true;
    ContextRequested += OnContextRequested;
  }

  /// <summary>When false the surface is read-only (no dragging, no handles, no edits).</summary>
  public bool IsEditable { get; set; }

  /// <summary>The toolbox tool awaiting placement: a component is added on the next press, a control is drawn as a band and added on release. Escape clears it.</summary>
  public DesignToolboxItem? PendingTool
  {
    get => _pendingTool;
    set { _pendingTool = value; Cursor = value is null ? Cursor.Default : new Cursor(StandardCursorType.Cross); }
  }
  private DesignToolboxItem? _pendingTool;

  /// <summary>The document being shown; replaced wholesale after each edits round trip.</summary>
  public DesignDocument? Document
  {
    get => _document;
    set
    {
      _document = value;
      // Preview bounds, guides and the drop target describe positions in the previous document, so
      // they are dropped before relaying out. This also ends the preview left behind when a drag
      // is released.
      _preview = [];
      _guides = [];
      _dropTarget = null;
      Relayout();
      // The elements an edit asked to select are selected once they exist in the new document.
      if (_selectAfterEdit is { } selection && selection.Any(id => Find(id) is not null))
      {
        _selection.Clear();
        _selection.AddRange(selection.Where(id => Find(id) is not null));
      }
      _selectAfterEdit = null;
      // Ids no longer drawn are pruned, so Selection never names an element missing from the
      // placement.
      _selection.RemoveAll(id => _placed.All(p => p.Element.Id != id));
      InvalidateMeasure();
      InvalidateVisual();
      // Raised on every Document change, even when the ids are unchanged, because the element
      // Selected returns has been replaced.
      SelectionChanged?.Invoke(Selected);
    }
  }
  private DesignDocument? _document;
  /// <summary>The document as LayoutEngine lays it out, the positions everything is drawn and hit-tested at.</summary>
  private DesignDocument? _laidOut;

  private Drag? _drag;
  private Point? _boxEnd;
  private Placed? _dropTarget;
  private Avalonia.Vector _moved;
  private List<string>? _selectAfterEdit;

  public DesignElement? Selected
  {
    get
    {
      if (_selection.Count == 0) return null;
      var last = _selection[^1];
      return Find(last)?.Element;
    }
  }

  public IReadOnlyList<string> Selection => _selection;

  /// <summary>Every drawn element, rebuilt when the document changes.</summary>
  internal IReadOnlyList<Placed> PlacedElements => _placed;
  internal IReadOnlyList<(Point A, Point B)> Guides => _guides;
  private List<Placed> _placed = [];
  /// <summary>The selected ids; the last one is the primary selection.</summary>
  private readonly List<string> _selection = [];
  /// <summary>Bounds while dragging, where the element differs from its document bounds. Empty when not previewing.</summary>
  private Dictionary<string, DesignRect> _preview = [];
  /// <summary>Alignment guides in surface space while a move or resize is being previewed.</summary>
  private List<(Point A, Point B)> _guides = [];

  private Placed? Find(string id) => _placed.FirstOrDefault(p => p.Element.Id == id);

  private void Replace()
  {
    if (_document is null)
    {
      _placed = [];
      return;
    }
    // _laidOut is set whenever _document is, because Relayout always runs before Replace after a
    // document change.
    _placed = Place(_laidOut!.Root, _preview, Ambient.From(_document.Font));
    // Tray tiles are appended after the form's elements, so _placed[0] is always the root's frame.
    // Measuring, rendering, adding and pasting rely on that.
    _placed.AddRange(PlaceTray(_document.Components, _placed[0].Bounds));
  }

  /// <summary>Selects the element with the given id, or clears the selection when the id is null.</summary>
  public void Select(string? id) => SetSelection(id is null ? [] : [id]);

  private void SetSelection(IEnumerable<string> ids)
  {
    var distinct = ids.Distinct().ToList();
    // Order counts here, so making a different element the primary is a change and raises
    // SelectionChanged.
    if (distinct.SequenceEqual(_selection)) return;
    _selection.Clear();
    _selection.AddRange(distinct);
    InvalidateVisual();
    SelectionChanged?.Invoke(Selected);
  }

  /// <summary>The edits an action produces go to the host; the document is treated as unchanged here, so the host's answer (Document being set) refreshes the drawing.</summary>
  private void RequestEdits(IReadOnlyList<DesignEdit> edits, List<string>? select = null)
  {
    if (edits.Count == 0) return;
    // _selectAfterEdit is set only while EditRequested runs. The selection it asks for is applied
    // only when the host sets Document from inside that handler. A later Document keeps the old
    // selection, minus ids that no longer exist.
    _selectAfterEdit = select;
    EditRequested?.Invoke([.. edits.Select(Translate)]);
    _selectAfterEdit = null;
  }

  private static DesignLayout? LayoutOf(DesignElement? parent) =>
    parent?.Layout is { Kind: not DesignLayoutKind.None } layout ? layout : null;

  /// <summary>A move or resize inside a laid-out parent is recorded in the parent's own term, as a slot.</summary>
  private DesignEdit Translate(DesignEdit edit) =>
    edit is SetBoundsEdit { ElementId: var id } bounds &&
    Find(id) is { Parent: { } parent } moved &&
    LayoutOf(parent) is { } layout
      ? new SetSlotEdit(id, SlotFor(moved.Element, parent, layout, bounds.Bounds))
      : edit;

  private DesignSlot SlotFor(DesignElement element, DesignElement parent, DesignLayout layout, DesignRect bounds)
  {
    var slot = element.Slot ?? new DesignSlot();
    // Half a pixel of tolerance tells a resize from a move. A moved element with no explicit Width
    // or Height keeps none, so its layout still sizes it. A resized element, or one that already
    // had a size, gets the new size.
    var resized = Math.Abs(bounds.Width - element.Bounds.Width) > .5 || Math.Abs(bounds.Height - element.Bounds.Height) > .5;
    double? Width() => resized || slot.Width is not null ? bounds.Width : slot.Width;
    double? Height() => resized || slot.Height is not null ? bounds.Height : slot.Height;

    switch (layout.Kind)
    {
      case DesignLayoutKind.Canvas:
        // Left and Top are taken from the bounds, less the margin and the shape's origin.
        var origin = LayoutEngine.ShapeOrigin(element);
        return slot with
        {
          Left = bounds.X - slot.Margin.Left - origin.X,
          Top = bounds.Y - slot.Margin.Top - origin.Y,
          Width = Width(),
          Height = Height()
        };
      case DesignLayoutKind.Grid:
        {
          // The cell under the element's top-left corner, with the offset inside it kept as a margin.
          var (row, column, cell) = CellAt(parent, layout, new Point(bounds.X, bounds.Y));
          // The grid case always writes Width and Height and pins both alignments to Start, so the
          // element keeps the size and place it was shown at. The margin is clamped at zero: a
          // corner left of or above the cell start gets margin 0 on that side.
          return slot with
          {
            Row = row,
            Column = column,
            HorizontalAlignment = DesignAlignment.Start,
            VerticalAlignment = DesignAlignment.Start,
            Margin = new DesignSpacing(Math.Max(0, Math.Round(bounds.X - cell.X)), Math.Max(0, Math.Round(bounds.Y - cell.Y)), 0, 0),
            Width = bounds.Width,
            Height = bounds.Height
          };
        }
      default:
        return slot with { Width = Width(), Height = Height() };
    }
  }

  /// <summary>The grid cell a point is over: the last row and column start at or before the point. Without gridlines, the single cell inside the grid's inset.</summary>
  private (int Row, int Column, Avalonia.Rect Cell) CellAt(DesignElement grid, DesignLayout layout, Point point)
  {
    int Index(IReadOnlyList<double> starts, double at)
    {
      var index = 0;
      // The last entry of each list closes the final row or column rather than starting one. The
      // loop stops before it, so Index never exceeds Count − 2 and [index + 1] stays valid. With
      // starts 0, 100 and 250, x = 120 and x = 300 both give column 1; a point before the first
      // start gives 0.
      for (var i = 0; i < starts.Count - 1; i++)
        if (at >= starts[i]) index = i;
      return index;
    }

    if (!_grids.TryGetValue(grid.Id, out var lines))
    {
      // This fallback cell is in the grid's own coordinates, like the gridlines.
      var inset = layout.Inset;
      return (0, 0, new Avalonia.Rect(inset.Left, inset.Top, Math.Max(0, grid.Bounds.Width - inset.Left - inset.Right), Math.Max(0, grid.Bounds.Height - inset.Top - inset.Bottom)));
    }

    var column = Index(lines.Columns, point.X);
    var row = Index(lines.Rows, point.Y);
    return (
      row,
      column,
      new Avalonia.Rect(lines.Columns[column], lines.Rows[row], lines.Columns[column + 1] - lines.Columns[column], lines.Rows[row + 1] - lines.Rows[row]));
  }

  /// <summary>Where in a container's order a drop falls: the number of drawn siblings whose centre lies before the point.</summary>
  private int IndexAt(Placed container, DesignLayout layout, Point point, IReadOnlyCollection<string> moving)
  {
    // Dock counts as vertical; only Wrap, Flow and a horizontal Stack compare by X.
    var horizontal = layout.Kind is DesignLayoutKind.Wrap or DesignLayoutKind.Flow || layout.Kind == DesignLayoutKind.Stack && layout.Horizontal;

    // Elements being moved are not counted, so the index is the element's place among the siblings
    // that stay. For example, siblings centred at y = 10, 40 and 70 with the pointer at y = 50
    // give index 2.
    return _placed.Count(p =>
      p.Parent?.Id == container.Element.Id && !p.InTray && !moving.Contains(p.Element.Id) &&
      (horizontal ? p.Bounds.Center.X < point.X : p.Bounds.Center.Y < point.Y));
  }

  /// <summary>The layouts that place their children by order.</summary>
  private static bool Orders(DesignLayout? layout) => layout?.Kind is DesignLayoutKind.Stack or DesignLayoutKind.Wrap
    or DesignLayoutKind.Dock or DesignLayoutKind.Flow;

  /// <summary>The slot a drop into a container takes, in that container's term.</summary>
  private (DesignRect Bounds, DesignSlot? Slot, int? Index) DropInto(Placed container, Avalonia.Rect onSurface, Point pointer, IReadOnlyCollection<string> moving, DesignSlot? old, bool sized)
  {
    var client = ClientOf(container);
    // Bounds are relative to the container's client area, but inside is relative to the
    // container's frame. The Canvas and Grid slots are worked out from inside.
    var bounds = new DesignRect(Math.Round(onSurface.X - client.X), Math.Round(onSurface.Y - client.Y), Math.Round(onSurface.Width), Math.Round(onSurface.Height));
    if (LayoutOf(container.Element) is not { } layout) return (bounds, null, null);

    var slot = old ?? new DesignSlot();
    var inside = new DesignRect(onSurface.X - container.Bounds.X, onSurface.Y - container.Bounds.Y, onSurface.Width, onSurface.Height);

    switch (layout.Kind)
    {
      case DesignLayoutKind.Canvas:
        {
          // Left and Top inside the canvas's inset, less the origin of the single element being moved.
          var origin = moving.Count == 1 && Find(moving.First()) is { } mover ? LayoutEngine.ShapeOrigin(mover.Element) : default;
          return (bounds, new DesignSlot
          {
            Left = Math.Round(inside.X - layout.Inset.Left - origin.X),
            Top = Math.Round(inside.Y - layout.Inset.Top - origin.Y),
            Width = sized ? inside.Width : slot.Width,
            Height = sized ? inside.Height : slot.Height
          }, null);
        }
      case DesignLayoutKind.Grid:
        {
          // The cell under the drop, with the offset inside it kept as a margin so the control stays where it was let go.
          var (row, column, cell) = CellAt(container.Element, layout, new Point(inside.X, inside.Y));
          return (bounds, new DesignSlot
          {
            Row = row,
            Column = column,
            HorizontalAlignment = DesignAlignment.Start,
            VerticalAlignment = DesignAlignment.Start,
            Margin = new DesignSpacing(Math.Max(0, Math.Round(inside.X - cell.X)), Math.Max(0, Math.Round(inside.Y - cell.Y)), 0, 0),
            Width = sized ? Math.Round(inside.Width) : slot.Width,
            Height = sized ? Math.Round(inside.Height) : slot.Height
          }, null);
        }
      case DesignLayoutKind.Overlay:
        // An overlay stacks its children, so a drop into it keeps no position or size.
        return (bounds, new DesignSlot(), null);
      default:
        // Ordering layouts read order, not coordinates: where the element was let go decides where it sits.
        return (bounds, new DesignSlot
        {
          Width = sized ? Math.Round(inside.Width) : slot.Width,
          Height = sized ? Math.Round(inside.Height) : slot.Height
        }, IndexAt(container, layout, pointer, moving));
    }
  }

  /// <summary>Computes the frame of every element, ambient values inherited down the tree. Overrides replace an element's stored bounds for previewing a drag; the root is placed at the gutter, a window's frame drawn around its stored size.</summary>
  internal static List<Placed> Place(DesignElement root, IReadOnlyDictionary<string, DesignRect>? overrides = null, Ambient? rootAmbient = null)
  {
    var placed = new List<Placed>();
    var origin = new Point(Gutter, Gutter);
    DesignRect Bounds(DesignElement element) =>
      overrides is not null && overrides.TryGetValue(element.Id, out var over) ? over : element.Bounds;

    var bounds = Bounds(root);
    var frame = root.Kind == DesignControlKind.Window
      ? BuiltInRenderer.WindowFrame(root with { Bounds = bounds }, origin)
      : new Avalonia.Rect(origin, new Size(bounds.Width, bounds.Height));

    void Place(DesignElement element, Avalonia.Rect bounds, Avalonia.Rect clip, Ambient inherited, int depth, DesignElement? parent, Avalonia.Rect parentClient)
    {
      var ambient = inherited.For(element);
      placed.Add(new Placed(element, bounds, clip, ambient, depth, parent, parentClient));

      var client = BuiltInRenderer.ClientArea(element, bounds);
      // A child's clip is its parent's client area cut by the parent's own clip, so descendants
      // are clipped to every ancestor.
      var children = client.Intersect(clip);
      if (element.Kind is DesignControlKind.MenuBar or DesignControlKind.ToolBar or DesignControlKind.StatusBar)
      {
        // A bar places its items where the renderer draws them.
        foreach (var (child, childBounds) in BuiltInRenderer.BarItems(element, bounds, ambient))
          placed.Add(new Placed(child, childBounds, children, ambient.For(child), depth + 1, element, client));
        // Bars, tables and item lists place only their direct items. The items' own children are
        // never placed, hit-tested or drawn from here.
        return;
      }
      if (element.Kind == DesignControlKind.DataGrid)
      {
        // A table's children are its columns, laid side by side.
        foreach (var (child, childBounds) in BuiltInRenderer.TableColumns(element, bounds))
          placed.Add(new Placed(child, childBounds, children, ambient.For(child), depth + 1, element, client));
        return;
      }
      if (element.Kind == DesignControlKind.ListBox && element.Children.Count > 0 && element.Children.All(c => c.Kind == DesignControlKind.ListItem))
      {
        // A list's items stack down the pane as the renderer draws them.
        foreach (var (child, childBounds) in BuiltInRenderer.ListItems(element, bounds))
          placed.Add(new Placed(child, childBounds, children, ambient.For(child), depth + 1, element, client));
        return;
      }
      // Reversing puts the first child last in the list, so it is drawn over its siblings and wins
      // hit tests.
      foreach (var child in element.FirstChildOnTop ? element.Children.Reverse() : element.Children)
      {
        // A hidden page is skipped together with its whole subtree.
        if (BuiltInRenderer.IsHiddenPage(element, child)) continue;
        var childRect = Bounds(child);
        Place(child, new Avalonia.Rect(client.X + childRect.X, client.Y + childRect.Y, childRect.Width, childRect.Height), children, ambient, depth + 1, element, client);
      }
    }

    Place(root, frame, frame, rootAmbient ?? Ambient.Default, 0, null, frame);
    return placed;
  }

  /// <summary>The non-visual components, shelved in a row in the tray below the form. They live outside the form so hit testing and dropping never mistake them for form content.</summary>
  internal static IEnumerable<Placed> PlaceTray(IReadOnlyList<DesignElement> components, Avalonia.Rect form)
  {
    // Tiles sit 6 pixels below the top of the band and 8 pixels inside its left edge. They are 132
    // wide in 140-pixel steps, leaving 8 between tiles, so the third component (i = 2) starts at x
    // = 312.
    var top = form.Bottom + TrayGap + 6;
    var tray = TrayArea(components, form);
    for (var i = 0; i < components.Count; i++)
    {
      var frame = new Avalonia.Rect(32 + i * TrayItemWidth, top, 132, 28);
      yield return new Placed(components[i], frame, tray, Ambient.Default, 0, null, tray, InTray: true);
    }
  }

  /// <summary>The tray band below the form, wide enough for the form or for every component.</summary>
  private static Avalonia.Rect TrayArea(IReadOnlyList<DesignElement> components, Avalonia.Rect form) =>
    new(Gutter, form.Bottom + TrayGap, Math.Max(form.Width, components.Count * TrayItemWidth + 16), TrayHeight);

  /// <summary>The element under a point, or null for empty surface. Hit testing walks drawn order from the top so later siblings win.</summary>
  internal DesignElement? HitTest(Point point) => HitPlaced(point)?.Element;

  private Placed? HitPlaced(Point point)
  {
    for (var i = _placed.Count - 1; i >= 0; i--)
    {
      var placed = _placed[i];
      // The point must also be inside the clip, so parts of an element cut off by an ancestor
      // cannot be clicked.
      if (placed.Bounds.Contains(point) && placed.Clip.Contains(point)) return placed;
    }
    return null;
  }

  private static bool IsContainer(DesignElement element) =>
    element.Kind is DesignControlKind.Window or DesignControlKind.Panel or DesignControlKind.GroupBox or DesignControlKind.TabPage;

  /// <summary>The topmost container under a point, for dropping into; an excluded subtree (the elements being moved) is skipped whole.</summary>
  internal Placed? ContainerAt(Point point, IReadOnlyCollection<string>? excluded = null)
  {
    var skip = new HashSet<string>(StringComparer.Ordinal);
    // Whole subtrees are skipped, so the selection can never be dropped into itself or into one of
    // its descendants.
    foreach (var id in excluded ?? [])
      if (Find(id) is { } moving)
        skip.UnionWith(Walk(moving.Element).Select(e => e.Id));

    for (var i = _placed.Count - 1; i >= 0; i--)
    {
      var placed = _placed[i];
      if (!placed.InTray && IsContainer(placed.Element) && !skip.Contains(placed.Element.Id) && placed.Bounds.Contains(point) && placed.Clip.Contains(point))
        return placed;
    }
    return null;
  }

  private static IEnumerable<DesignElement> Walk(DesignElement element) =>
    element.Children.SelectMany(Walk).Prepend(element);

  /// <summary>A container's client area in surface space.</summary>
  private static Avalonia.Rect ClientOf(Placed container) => BuiltInRenderer.ClientArea(container.Element, container.Bounds);

  /// <summary>
  /// The root, tray components, tab pages and list items never move.
  /// </summary>
  private static bool CanMove(Placed placed) => placed.Parent is not null && !placed.InTray &&
    placed.Element.Kind is not (DesignControlKind.TabPage or DesignControlKind.ListItem);

  /// <summary>A child resizes when it can move; the root only by its right, bottom and bottom-right handles.</summary>
  private static bool CanResize(Placed placed, int handle) => !placed.InTray && (placed.Parent is not null ? CanMove(placed) : handle is 4 or 6 or 7);

  /// <summary>An element that can be copied: anything that can be moved, and tray components.</summary>
  private static bool CanCopy(Placed placed) => CanMove(placed) || placed.InTray;

  protected override Size MeasureOverride(Size availableSize)
  {
    if (_placed.Count == 0) return default;

    var bounds = _placed[0].Bounds;
    // The tray sits below the form, so when there are components it adds to the requested size.
    if (_document is { Components.Count: > 0 } form) bounds = bounds.Union(TrayArea(form.Components, bounds));
    // The size reaches from the surface origin to the far edges plus one more gutter, so the form
    // has the same margin on every side.
    return new Size(bounds.Right + Gutter, bounds.Bottom + Gutter);
  }

  public override void Render(DrawingContext context)
  {
    // The whole surface is filled grey, then the form's shadow is drawn.
    context.FillRectangle(new SolidColorBrush(Color.FromRgb(228, 228, 228)), new Avalonia.Rect(Bounds.Size));
    if (_placed.Count == 0) return;
    var window = _placed[0].Bounds;
    context.FillRectangle(new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)), window.Translate(new Avalonia.Vector(3, 4)));

    // The live drawing is used once a build has produced one; until then every element is drawn from the model.
    if (Live is { } live)
      DrawLive(context, live);
    else
    {
      foreach (var placed in _placed.Where(p => !p.InTray))
      {
        using var clip = context.PushClip(placed.Clip);
        BuiltInRenderer.Draw(context, placed.Element, placed.Bounds, placed.Ambient);
      }
    }
    // Gridlines are drawn over the content, whether it comes from the live image or from the
    // model.
    DrawGridLines(context);

    if (_document is { Components.Count: > 0 } form)
      DrawTray(context, form.Components, window);
    if (_dropTarget is { } target)
    {
      context.DrawRectangle(null, new Pen(GuideBrush, 2), ClientOf(target).Deflate(1));
    }

    // The selection is drawn after the tray and the drop outline, so it sits on top. Only the last
    // id gets the primary style.
    foreach (var id in _selection)
      if (Find(id) is { } selected)
        DrawSelection(context, selected, id == _selection[^1]);
    foreach (var (a, b) in _guides)
      context.DrawLine(new Pen(GuideBrush), a, b);

    if (_drag is { Kind: DragKind.Box or DragKind.Draw, Moved: true } box && _boxEnd is { } end)
    {
      var rect = new Avalonia.Rect(box.Start, end).Normalize();
      context.DrawRectangle(new SolidColorBrush(Color.FromArgb(32, 47, 127, 95)), new Pen(GuideBrush, 1, DashStyle.Dash), rect);
    }
  }

  /// <summary>Draws the window chrome, then the live image over a white client area; elements being dragged are drawn from the model on top, faded, at their preview bounds.</summary>
  private void DrawLive(DrawingContext context, LiveDrawing live)
  {
    var root = _placed[0];
    var client = BuiltInRenderer.ClientArea(root.Element, root.Bounds);

    if (root.Element.Kind == DesignControlKind.Window)
      BuiltInRenderer.Draw(context, root.Element, root.Bounds, root.Ambient);
    context.FillRectangle(Brushes.White, client);
    // The image is drawn at its own pixel size from the client's top-left, without scaling. The
    // live bounds are in that same space.
    context.DrawImage(live.Image, new Avalonia.Rect(live.Image.Size), new Avalonia.Rect(client.TopLeft, live.Image.Size));

    // The live image still shows dragged elements at their old positions, so they are drawn again
    // over it at their preview bounds.
    if (_preview.Count == 0) return;

    using var faded = context.PushOpacity(.75);
    foreach (var placed in _placed.Where(p => _preview.ContainsKey(p.Element.Id)))
    {
      using var clip = context.PushClip(placed.Clip);
      BuiltInRenderer.Draw(context, placed.Element, placed.Bounds, placed.Ambient);
    }
  }

  /// <summary>The inner column and row lines of every grid, dashed, within its clip.</summary>
  private void DrawGridLines(DrawingContext context)
  {
    var pen = new Pen(new SolidColorBrush(Color.FromArgb(128, 47, 127, 95)), 1, DashStyle.Dash);
    foreach (var placed in _placed)
    {
      if (placed.InTray || !_grids.TryGetValue(placed.Element.Id, out var lines)) continue;
      using var clip = context.PushClip(placed.Clip);
      foreach (var x in lines.Columns.Skip(1).SkipLast(1))
        context.DrawLine(pen, new Point(placed.Bounds.X + x + .5, placed.Bounds.Y), new Point(placed.Bounds.X + x + .5, placed.Bounds.Bottom));
      foreach (var y in lines.Rows.Skip(1).SkipLast(1))
        context.DrawLine(pen, new Point(placed.Bounds.X, placed.Bounds.Y + y + .5), new Point(placed.Bounds.Right, placed.Bounds.Y + y + .5));
    }
  }

  /// <summary>The component tray under the form: a light band with one tile per component, an icon and its id as the caption.</summary>
  private void DrawTray(DrawingContext context, IReadOnlyList<DesignElement> components, Avalonia.Rect frame)
  {
    context.DrawRectangle(new SolidColorBrush(Color.FromRgb(247, 247, 247)), new Pen(new SolidColorBrush(Color.FromRgb(200, 200, 200))), TrayArea(components, frame));
    var caption = new SolidColorBrush(Color.FromRgb(30, 30, 30));
    foreach (var tile in _placed.Where(p => p.InTray))
    {
      var icon = new Avalonia.Rect(tile.Bounds.X + 4, tile.Bounds.Center.Y - 8, 16, 16);
      context.DrawRectangle(new SolidColorBrush(Color.FromRgb(221, 239, 230)), new Pen(GuideBrush), icon);
      context.DrawLine(new Pen(GuideBrush), new Point(icon.X + 4, icon.Y + 6), new Point(icon.Right - 4, icon.Y + 6));
      context.DrawLine(new Pen(GuideBrush), new Point(icon.X + 4, icon.Y + 10), new Point(icon.Right - 6, icon.Y + 10));
      var label = new FormattedText(tile.Element.Id, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, caption) { MaxTextWidth = tile.Bounds.Width - 26, MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };
      context.DrawText(label, new Point(icon.Right + 6, tile.Bounds.Center.Y - label.Height / 2));
    }
  }

  /// <summary>The selection ring (dotted) plus resize handles where the element can be resized: white handles on the primary selection, dark ones on the others.</summary>
  private void DrawSelection(DrawingContext context, Placed selected, bool primary)
  {
    var frame = selected.Bounds.Inflate(1);
    var black = new SolidColorBrush(Color.FromRgb(48, 48, 48));
    context.DrawRectangle(null, new Pen(black, 1, new DashStyle(new[] { 1.0, 2.0 }, 0)), frame);

    var index = 0;
    foreach (var handle in Handles(frame))
    {
      // index advances for every handle, drawn or not, so it always equals the handle's position
      // in Handles.
      if (CanResize(selected, index++) && IsEditable)
        context.DrawRectangle(primary ? Brushes.White : black, new Pen(primary ? black : Brushes.White), handle);
    }
  }

  /// <summary>The eight handles around a frame: corners and edge midpoints, row by row.</summary>
  internal static List<Avalonia.Rect> Handles(Avalonia.Rect frame)
  {
    // Handle indices used by CanResize, HandleCursor and PreviewResize: 0 top-left, 1 top, 2
    // top-right, 3 left, 4 right, 5 bottom-left, 6 bottom, 7 bottom-right. The centre is skipped.
    var handles = new List<Avalonia.Rect>();
    double[] xs = [frame.Left, frame.Center.X, frame.Right];
    foreach (var y in new[] { frame.Top, frame.Center.Y, frame.Bottom })
      foreach (var x in xs)
      {
        if (x == frame.Center.X && y == frame.Center.Y) continue;
        handles.Add(new Avalonia.Rect(x - HandleSize / 2, y - HandleSize / 2, HandleSize, HandleSize));
      }
    return handles;
  }

  private const double HandleSize = 7;

  /// <summary>How close an edge must be to an alignment line to snap, in surface pixels.</summary>
  internal const double SnapDistance = 6;

  /// <summary>
  /// The primary selection is searched first. Handles are taken from the frame inflated by 1, as
  /// DrawSelection draws them, and each is grown by 2 on every side, to 11 by 11, so it is easier
  /// to grab.
  /// </summary>
  private (Placed Element, int Index)? HandleAt(Point point)
  {
    if (!IsEditable) return null;

    foreach (var id in _selection.AsEnumerable().Reverse())
    {
      if (Find(id) is not { } placed) continue;

      foreach (var (handle, index) in Handles(placed.Bounds.Inflate(1)).Select((r, i) => (r.Inflate(2), i)))
      {
        if (handle.Contains(point) && CanResize(placed, index)) return (placed, index);
      }
    }
    return null;
  }

  protected override void OnPointerPressed(PointerPressedEventArgs e)
  {
    base.OnPointerPressed(e);
    var point = e.GetCurrentPoint(this);
    var position = e.GetPosition(this);
    Focus();

    if (point.Properties.IsRightButtonPressed)
    {
      // The context menu acts on the selection; a press on an unselected element selects it first.
      if (HitPlaced(position) is { } clicked && !_selection.Contains(clicked.Element.Id))
        Select(clicked.Element.Id);
      return;
    }

    if (!point.Properties.IsLeftButtonPressed) return;
    e.Handled = true;

    // On a read-only surface a pending tool is ignored, and the press selects as usual.
    if (PendingTool is { } pending && IsEditable)
    {
      // Components are added at once; controls are drawn as a band inside the container under the press.
      if (pending.IsComponent) AddTool(pending);
      else if (ContainerAt(position) is { } container)
      {
        _drag = new Drag(DragKind.Draw, position, [container]);
        e.Pointer.Capture(this);
      }
      return;
    }

    // Handles are checked before hit testing, so a handle lying over a neighbouring element takes
    // the press.
    if (HandleAt(position) is { } handle)
    {
      _drag = new Drag(DragKind.Resize, position, [handle.Element], handle.Index);
      e.Pointer.Capture(this);
      return;
    }

    if (HitPlaced(position) is not { } hit)
    {
      Select(null);
      return;
    }

    if (e.ClickCount == 2 && !e.KeyModifiers.HasFlag(KeyModifiers.Control) && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
    {
      Select(hit.Element.Id);
      ElementActivated?.Invoke(hit.Element);
      return;
    }

    var id = hit.Element.Id;
    if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
    {
      // Toggle membership in the selection.
      SetSelection(_selection.Contains(id) ? _selection.Where(s => s != id) : [.. _selection, id]);
      return;
    }

    // Pressing an element of a multi-selection keeps the selection and makes it the primary, so dragging moves them all.
    if (!_selection.Contains(id)) Select(id);
    else if (_selection[^1] != id)
    {
      var withPrimary = _selection.Where(s => s != id).ToList();
      withPrimary.Add(id);
      SetSelection(withPrimary);
    }
    // The selection still changes when the surface is read-only or the press is on a tray tile;
    // only the drag is withheld.
    if (!IsEditable || hit.InTray) return;

    // Pressing the root starts a rubber band that selects the form's direct children.
    if (hit.Parent is null)
    {
      _drag = new Drag(DragKind.Box, position, []);
      e.Pointer.Capture(this);
      return;
    }

    // Selected elements that cannot move stay where they are while the rest are dragged.
    var movable = _selection.Select(Find).OfType<Placed>().Where(CanMove).ToList();
    if (movable.Count == 0) return;

    _drag = new Drag(DragKind.Move, position, movable);
    e.Pointer.Capture(this);
  }

  protected override void OnPointerMoved(PointerEventArgs e)
  {
    base.OnPointerMoved(e);
    var position = e.GetPosition(this);

    if (_drag is null)
    {
      Cursor = PendingTool is not null ? new Cursor(StandardCursorType.Cross)
        : HandleAt(position) is { } handle ? new Cursor(HandleCursor(handle.Index))
        : IsEditable && HitPlaced(position) is { } hit && _selection.Contains(hit.Element.Id) && CanMove(hit) ? new Cursor(StandardCursorType.SizeAll)
        : Cursor.Default;
      return;
    }

    var delta = position - _drag.Start;
    // Nothing happens until the pointer has gone 3 pixels on either axis. After that Moved stays
    // true even if the pointer comes back, so the release is treated as a drag.
    if (!_drag.Moved && Math.Abs(delta.X) < 3 && Math.Abs(delta.Y) < 3) return;
    _drag.Moved = true;

    switch (_drag.Kind)
    {
      case DragKind.Move:
        // A container counts as a drop target only when it is not the parent of any moving
        // element. Dragging within the current parent is a plain move.
        _dropTarget = ContainerAt(position, [.. _drag.Elements.Select(p => p.Element.Id)]) is { } target &&
          _drag.Elements.All(p => p.Parent?.Id != target.Element.Id)
          ? target
          : null;
        // No snapping while dropping into another container or moving inside an ordering layout.
        PreviewMove(delta, snap: _dropTarget is null && !Orders(LayoutOf(_drag.Elements[0].Parent)));
        break;
      case DragKind.Resize:
        PreviewResize(_drag.Elements[0], _drag.Handle, delta);
        break;
      case DragKind.Box:
      case DragKind.Draw:
        _boxEnd = position;
        break;
    }
    InvalidateVisual();
  }

  protected override void OnPointerReleased(PointerReleasedEventArgs e)
  {
    base.OnPointerReleased(e);
    if (_drag is not { } drag) return;
    _drag = null;
    e.Pointer.Capture(null);
    var position = e.GetPosition(this);

    if (drag.Kind == DragKind.Draw && PendingTool is { } pending)
    {
      _boxEnd = null;
      // The band, clipped to the container's client area, becomes the element's bounds; a press without movement or a band too small takes the tool's default size at the press point.
      var container = drag.Elements[0];
      var client = ClientOf(container);
      var area = drag.Moved
        ? new Avalonia.Rect(drag.Start, position).Normalize().Intersect(client)
        : new Avalonia.Rect(drag.Start, new Size(pending.DefaultSize.Width, pending.DefaultSize.Height));
      // If the band is under 4 pixels on either side, the tool's default size is used at the press
      // point instead. The bounds are relative to the container's client area.
      var bounds = drag.Moved && area.Width >= 4 && area.Height >= 4
        ? new DesignRect(Math.Round(area.X - client.X), Math.Round(area.Y - client.Y), Math.Round(area.Width), Math.Round(area.Height))
        : new DesignRect(Math.Round(drag.Start.X - client.X), Math.Round(drag.Start.Y - client.Y), pending.DefaultSize.Width, pending.DefaultSize.Height);
      AddTool(pending, container: container, bounds: bounds, drawn: drag.Moved, point: drag.Start);
      return;
    }

    if (!drag.Moved)
    {
      // A plain click: the press already selected.
      return;
    }

    if (drag.Kind == DragKind.Box)
    {
      var box = new Avalonia.Rect(drag.Start, position).Normalize();
      // Select the direct children the band touches.
      _boxEnd = null;
      // Only the form's direct children can be box-selected, and touching the band is enough. The
      // result replaces the root that the press selected.
      SetSelection(_placed.Where(p => p.Depth == 1 && !p.InTray && p.Bounds.Intersects(box)).Select(p => p.Element.Id));
      InvalidateVisual();
      return;
    }

    var movingIds = drag.Elements.Select(p => p.Element.Id).ToList();
    List<DesignEdit> edits;
    if (drag.Kind == DragKind.Move && _dropTarget is { } into)
    {
      // Dropping onto another container reparents the selection into that container's layout.
      edits = drag.Elements.Select(p =>
      {
        // _moved is the snapped delta of the last preview, so the drop lands where the preview
        // showed it.
        var (bounds, slot, index) = DropInto(into, p.Bounds.Translate(_moved), position, movingIds, p.Element.Slot, false);
        // The stored width and height are kept, because a move does not resize.
        return (DesignEdit)new ChangeParentEdit(p.Element.Id, into.Element.Id, bounds with { Width = p.Element.Bounds.Width, Height = p.Element.Bounds.Height }) { Slot = slot, Index = index };
      }).ToList();
    }
    else if (drag.Kind == DragKind.Move && drag.Elements[0].Parent is { } inFlow && Orders(LayoutOf(inFlow)) && Find(inFlow.Id) is { } flowPlaced)
    {
      // Within an ordering layout only the order survives: the primary element moves to the index it was let go at.
      var primary = drag.Elements.FirstOrDefault(p => p.Element.Id == _selection[^1]) ?? drag.Elements[0];
      // The other selected elements keep their order; the index counts only the siblings that are
      // not being moved.
      edits = [new ChangeIndexEdit(primary.Element.Id, IndexAt(flowPlaced, LayoutOf(inFlow)!, position, movingIds))];
    }
    else
      edits = _preview.Select(p => (DesignEdit)new SetBoundsEdit(p.Key, p.Value)).ToList();

    // _preview is left in place, so the elements stay at their dropped positions until the host
    // sets Document, which clears it.
    _guides = [];
    _dropTarget = null;
    InvalidateVisual();
    RequestEdits(edits, [.. drag.Elements.Select(p => p.Element.Id)]);
  }

  /// <summary>
  /// Opposite corners share a diagonal cursor; handles 3 and 4 fall through to the horizontal one.
  /// </summary>
  private static StandardCursorType HandleCursor(int handle) => handle switch
  {
    0 or 7 => StandardCursorType.TopLeftCorner,
    2 or 5 => StandardCursorType.TopRightCorner,
    1 or 6 => StandardCursorType.SizeNorthSouth,
    _ => StandardCursorType.SizeWestEast
  };

  private void PreviewMove(Avalonia.Vector delta, bool snap = true)
  {
    // Only the primary element is snapped. The whole group then moves by the same snapped delta,
    // so the spacing between them is kept.
    var primary = _drag!.Elements.FirstOrDefault(p => p.Element.Id == _selection[^1]) ?? _drag.Elements[0];
    var moved = primary.Bounds.Translate(delta);
    var (dx, dy, guides) = snap ? Snap(primary, moved, true, true, true, true) : (0.0, 0.0, []);
    delta += new Avalonia.Vector(dx, dy);
    _moved = delta;
    _guides = guides;
    _preview = [];
    foreach (var element in _drag.Elements)
    {
      var bounds = element.Element.Bounds;
      // Previews start from stored bounds, in the parent's client space, not from surface frames.
      _preview[element.Element.Id] = bounds with { X = Math.Round(bounds.X + delta.X), Y = Math.Round(bounds.Y + delta.Y) };
    }
    Replace();
  }

  private void PreviewResize(Placed placed, int handle, Avalonia.Vector delta)
  {
    // These flags say which sides the handle drags: a corner drags two, an edge handle one.
    bool left = handle is 0 or 3 or 5, right = handle is 2 or 4 or 7;
    bool top = handle is 0 or 1 or 2, bottom = handle is 5 or 6 or 7;
    var original = placed.Bounds;
    var frame = new Avalonia.Rect(
      new Point(left ? original.Left + delta.X : original.Left, top ? original.Top + delta.Y : original.Top),
      new Point(right ? original.Right + delta.X : original.Right, bottom ? original.Bottom + delta.Y : original.Bottom));
    // Only the dragged sides snap, and each gets the same offset.
    var (dx, dy, guides) = Snap(placed, frame, left, right, top, bottom);
    frame = new Avalonia.Rect(
      new Point(left ? frame.Left + dx : frame.Left, top ? frame.Top + dy : frame.Top),
      new Point(right ? frame.Right + dx : frame.Right, bottom ? frame.Bottom + dy : frame.Bottom));

    // Width and height are at least 1 pixel.
    var width = Math.Max(1, Math.Round(frame.Width));
    var height = Math.Max(1, Math.Round(frame.Height));
    var source = placed.Element.Bounds;
    // A child's stored position moves by however far its frame's left and top moved. The root's
    // frame includes the window chrome, so only the change in size is applied to its stored size,
    // and its position is untouched: a 400-wide form whose frame is dragged 20 wider becomes 420.
    _preview = placed.Parent is not null
      ? new Dictionary<string, DesignRect> { [placed.Element.Id] = new(Math.Round(source.X + frame.Left - original.Left), Math.Round(source.Y + frame.Top - original.Top), width, height) }
      : new Dictionary<string, DesignRect> { [placed.Element.Id] = source with { Width = Math.Max(1, source.Width + (frame.Width - original.Width)), Height = Math.Max(1, source.Height + (frame.Height - original.Height)) } };
    _guides = guides;
    Replace();
  }

  /// <summary>Snapping: the dragged edges (and, for a move, the centre) snap to the edges and centres of the siblings and to the parent's client edges. Returns the offset to add to the frame and the guides to draw where the frame is aligned with a sibling.</summary>
  internal (double X, double Y, List<(Point A, Point B)> Guides) Snap(Placed placed, Avalonia.Rect rect, bool left, bool right, bool top, bool bottom)
  {
    // Outside a drag, only the element itself is excluded.
    var moving = _drag?.Elements.Select(p => p.Element.Id).ToHashSet() ?? [placed.Element.Id];
    // Candidates are siblings at the same depth under the same parent; tray tiles and elements
    // being moved are left out.
    var siblings = _placed.Where(p => !p.InTray && p.Parent == placed.Parent && p.Depth == placed.Depth && !moving.Contains(p.Element.Id)).Select(p => p.Bounds).ToList();
    var parent = placed.ParentClient;
    double snapX = 0, snapY = 0;
    // All four sides are set only for a move, which also snaps the frame's centre.
    bool free = left && right && top && bottom;

    // The parent's client edges are snap lines, but guides are drawn only for siblings.
    double[] xs = [.. siblings.SelectMany(o => new[] { o.Left, o.Right, o.Center.X }), parent.Left, parent.Right];
    double[] ys = [.. siblings.SelectMany(o => new[] { o.Top, o.Bottom, o.Center.Y }), parent.Top, parent.Bottom];
    var fromX = (new[] { left ? rect.Left : double.NaN, right ? rect.Right : double.NaN, free ? rect.Center.X : double.NaN }).Where(v => !double.IsNaN(v)).ToList();
    var fromY = (new[] { top ? rect.Top : double.NaN, bottom ? rect.Bottom : double.NaN, free ? rect.Center.Y : double.NaN }).Where(v => !double.IsNaN(v)).ToList();
    // For example, a left edge at 103 and a right edge at 180, against lines at 100 and 184, give
    // offsets −3 and 4; −3 is used.
    snapX = SnapOffset(fromX, xs);
    snapY = SnapOffset(fromY, ys);
    // When no line is in reach, that axis is not snapped.
    snapX = double.IsNaN(snapX) ? 0 : snapX;
    snapY = double.IsNaN(snapY) ? 0 : snapY;

    // Guides run across the aligned sibling and the snapped frame.
    var shifted = rect.Translate(new Avalonia.Vector(snapX, snapY));
    var dots = new List<(Point A, Point B)>();
    foreach (var x in fromX.Select(v => v + snapX))
      foreach (var o in siblings.Where(o => Math.Abs(o.Left - x) < .5 || Math.Abs(o.Right - x) < .5 || Math.Abs(o.Center.X - x) < .5))
        dots.Add((new Point(x, Math.Min(o.Top, shifted.Top)), new Point(x, Math.Max(o.Bottom, shifted.Bottom))));
    foreach (var y in fromY.Select(v => v + snapY))
      foreach (var o in siblings.Where(o => Math.Abs(o.Top - y) < .5 || Math.Abs(o.Bottom - y) < .5 || Math.Abs(o.Center.Y - y) < .5))
        dots.Add((new Point(Math.Min(o.Left, shifted.Left), y), new Point(Math.Max(o.Right, shifted.Right), y)));
    return (snapX, snapY, dots);
  }

  /// <summary>The smallest offset that carries any of the values onto a line, within <see cref="SnapDistance"/>: double.NaN when nothing is near.</summary>
  internal static double SnapOffset(IEnumerable<double> from, double[] to) =>
    from.SelectMany(f => to.Select(t => t - f)).Where(d => Math.Abs(d) <= SnapDistance).DefaultIfEmpty(double.NaN).MinBy(Math.Abs);

  /// <summary>Adds an element for a toolbox item and selects it when the edit lands. Consumes the pending tool.</summary>
  public void AddTool(DesignToolboxItem tool, Placed? container = null, DesignRect? bounds = null, bool drawn = false, Point? point = null)
  {
    // The tool is consumed and ToolUsed is raised even when nothing can be added.
    PendingTool = null;
    ToolUsed?.Invoke();
    if (!IsEditable || _document is null) return;

    // Ids compare without case, so a new id never differs from an existing one only by case.
    var taken = _document.All().Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    if (tool.IsComponent)
    {
      // A component goes into the document's tray.
      var component = Create(tool, default, taken, NameStem);
      // A component is added with no parent, which puts it in the tray.
      RequestEdits([new AddElementEdit(component)], [component.Id]);
      return;
    }

    // An item that names its parent types is added to the nearest element of such a type, walking up from the drop point (or the selection); "*" accepts the element itself.
    if (tool.Parents.Count > 0)
    {
      // Without a drop point the walk starts at the primary selection; with neither, nothing is
      // tried.
      var target = point is { } drop ? HitPlaced(drop) : Selected is { } selected ? Find(selected.Id) : null;
      for (var candidate = target; candidate is not null; candidate = candidate.Parent?.Id is { } parentId ? Find(parentId) : null)
      {
        // "*" matches only the starting element, never its ancestors. When nothing matches, the
        // item is placed like any other control.
        if (tool.Parents.Contains(candidate.Element.Type) || (tool.Parents.Contains("*") && candidate == target))
        {
          var item = Create(tool, default, taken, NameStem);
          RequestEdits([new AddElementEdit(item, candidate.Element.Id)], [item.Id]);
          return;
        }
      }
    }

    if (container is null)
    {
      container = Selected is { } selected && Find(selected.Id) is { } current && !current.InTray && IsContainer(current.Element) ? current : _placed[0];
    }

    // A grid without rows or columns that wraps a single container passes the drop through to that container.
    while (LayoutOf(container.Element) is { Kind: DesignLayoutKind.Grid, Rows.Count: 0, Columns.Count: 0 } &&
           container.Element.Children is { Count: 1 } children && IsContainer(children[0]) && Find(children[0].Id) is { } wrapped)
      container = wrapped;

    var client = ClientOf(container);
    var size = tool.DefaultSize;
    // Drawn bounds are used as they are. Otherwise the default spot at (12, 12) is stepped off any
    // child already there.
    var start = bounds ?? Cascade(container, new DesignRect(12, 12, size.Width, size.Height));
    if (LayoutOf(container.Element) is null)
    {
      // Without a layout the element is placed freely; bars span the client width at its top, a status bar at its bottom.
      start = tool.Kind switch
      {
        DesignControlKind.MenuBar or DesignControlKind.ToolBar => new DesignRect(0, 0, client.Width, size.Height),
        DesignControlKind.StatusBar => new DesignRect(0, client.Height - size.Height, client.Width, size.Height),
        _ => start
      };
      var child = Create(tool, start, taken, NameStem);
      RequestEdits([new AddElementEdit(child, container.Element.Id)], [child.Id]);
      return;
    }
    var offset = new Avalonia.Rect(client.X + start.X, client.Y + start.Y, start.Width, start.Height);
    // A drawn element, or a tool whose default size is positive on both axes, gets its size
    // written into the slot; otherwise the layout sizes it.
    var explicitSize = drawn || size.Width > 0 && size.Height > 0;
    // The top-left corner doubles as the pointer, so an ordering layout inserts by where the
    // element's corner falls.
    var (_, slot, index) = DropInto(container, offset, offset.TopLeft, [], null, explicitSize);
    var element = Create(tool, start, taken, NameStem) with { Slot = slot };
    RequestEdits([new AddElementEdit(element, container.Element.Id) { Index = index }], [element.Id]);
  }

  /// <summary>Steps a new element 8 pixels down and right while a child of the container already sits at its position.</summary>
  private static DesignRect Cascade(Placed container, DesignRect bounds)
  {
    // Only an exact match of both X and Y counts: (12, 12) becomes (20, 20), then (28, 28), while
    // those spots are taken.
    while (container.Element.Children.Any(c => c.Bounds.X == bounds.X && c.Bounds.Y == bounds.Y))
      bounds = bounds with { X = bounds.X + 8, Y = bounds.Y + 8 };
    return bounds;
  }

  /// <summary>A new element for a toolbox item, with the item's properties and default children, and a free id made from the stem and a number. Children of a tab control are placed inside its page area.</summary>
  private static DesignElement Create(DesignToolboxItem tool, DesignRect bounds, HashSet<string> taken, Func<string, string> stem)
  {
    var name = NewId(stem(tool.Type), taken);

    var properties = new Dictionary<string, DesignValue>(tool.Properties);
    if (tool.TextIsName)
      properties[tool.TextProperty] = new DesignText(name);

    // New elements are created with FirstChildOnTop set, so their first child is drawn on top.
    var child = new DesignElement(name, tool.Type, tool.Kind, bounds, properties, []) { FirstChildOnTop = true };
    // A tab control's children get its page area: 4 in, 24 down, 8 narrower and 28 shorter. All of
    // them share this one rectangle.
    var inside = child.Kind == DesignControlKind.TabControl ? new DesignRect(4, Gutter, Math.Max(1, bounds.Width - 8), Math.Max(1, bounds.Height - 28)) : new DesignRect(0, 0, bounds.Width, bounds.Height);
    // Children take ids from the same taken set, so every id in the new subtree is distinct.
    child = child with { Children = [.. tool.Children.Select(c => Create(c, inside, taken, stem))] };
    return child;
  }

  /// <summary>The stem followed by the smallest number from 1 that is not taken; the id is added to the taken set.</summary>
  internal static string NewId(string stem, HashSet<string> taken)
  {
    var number = 1;
    // For example, the stem "button" with button1 and button2 taken gives button3. Numbering
    // starts at 1 for every stem.
    while (taken.Contains(stem + number))
      number++;
    taken.Add(stem + number);
    return stem + number;
  }

  /// <summary>The selection allowed by the filter, minus anything nested inside another of those elements: an edit on an element takes its children with it.</summary>
  private List<Placed> TopSelection(Func<Placed, bool> allowed)
  {
    var picked = _selection.Select(Find).OfType<Placed>().Where(allowed).ToList();
    // Removing an element takes its subtree, so a selected descendant of another selected element
    // would otherwise be removed twice.
    var inside = picked.SelectMany(p => Walk(p.Element).Skip(1)).Select(e => e.Id).ToHashSet(StringComparer.Ordinal);
    return picked.Where(p => !inside.Contains(p.Element.Id)).ToList();
  }

  public bool CanDelete => IsEditable && TopSelection(p => p.Parent is not null || p.InTray).Count > 0;
  public bool CanCopySelection => TopSelection(CanCopy).Count > 0;
  public bool CanPaste => IsEditable && s_clipboard is { Scope: var scope } && scope == ClipboardScope && _document is not null;

  public void Delete()
  {
    if (CanDelete)
      RequestEdits([.. TopSelection(p => p.Parent is not null || p.InTray).Select(p => (DesignEdit)new RemoveElementEdit(p.Element.Id))]);
  }

  /// <summary>The last copy, shared by every surface, with the scope it was made under and whether each element came from the tray.</summary>
  private static (string Scope, List<(DesignElement Element, bool InTray)> Elements)? s_clipboard;

  /// <summary>Copies the selection's top elements, with their subtrees, to the shared buffer.</summary>
  public void Copy()
  {
    if (TopSelection(CanCopy) is { Count: > 0 } copied)
      s_clipboard = (ClipboardScope, copied.Select(p => (p.Element, p.InTray)).ToList());
  }

  public void Cut()
  {
    // The same top elements that were copied are removed.
    if (IsEditable && CanCopySelection) { Copy(); RequestEdits([.. TopSelection(CanCopy).Select(p => (DesignEdit)new RemoveElementEdit(p.Element.Id))]); }
  }

  /// <summary>Pastes the copied elements with fresh ids: tray components into the tray, the rest into the selected container (or the selection's parent, or the form), cascaded off elements already at their position.</summary>
  public void Paste()
  {
    if (!CanPaste || _document is null) return;

    var taken = _document.All().Select(e => e.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
    // A selected container takes the paste, else the selected element's parent, else the form. A
    // selected tray tile is ignored.
    var target = Selected is { } selected && Find(selected.Id) is { } placed && !placed.InTray
      ? IsContainer(placed.Element) ? placed : placed.Parent is { } parent ? Find(parent.Id) : null
      : null;
    target ??= _placed[0];

    var edits = new List<DesignEdit>();
    var selection = new List<string>();
    foreach (var (element, inTray) in s_clipboard!.Value.Elements)
    {
      var copy = Rename(element, taken);
      // A copied tray component goes back to the tray, whatever is selected.
      if (inTray) edits.Add(new AddElementEdit(copy));
      else
      {
        // Cascading looks only at children already in the document.
        copy = copy with { Bounds = Cascade(target, copy.Bounds) };
        edits.Add(new AddElementEdit(copy, target.Element.Id));
      }
      selection.Add(copy.Id);
    }
    RequestEdits(edits, selection);
  }

  /// <summary>Gives a copied element and its subtree fresh ids: the id's trailing digits are replaced by the next free number (the type is the stem when nothing is left), and Name and TabIndex are dropped.</summary>
  private static DesignElement Rename(DesignElement element, HashSet<string> taken)
  {
    // For example, "label12" gives the stem "label". An id made only of digits falls back to the
    // element's type.
    var clean = element.Id.TrimEnd("0123456789".ToCharArray());
    var id = NewId(clean.Length > 0 ? clean : element.Type, taken);

    var properties = element.Properties.Where(p => p.Key is not ("Name" or "TabIndex")).ToDictionary(p => p.Key, p => p.Value);
    return element with { Id = id, Properties = properties, Children = [.. element.Children.Select(c => Rename(c, taken))] };
  }

  protected override void OnKeyDown(KeyEventArgs e)
  {
    base.OnKeyDown(e);
    // Only Ctrl on its own counts; with Shift or Alt added, these shortcuts are ignored.
    if (e.KeyModifiers == KeyModifiers.Control)
    {
      if (e.Key is Key.Z or Key.Y) { UndoRequested?.Invoke(e.Key == Key.Z); e.Handled = true; return; }
      switch (e.Key)
      {
        case Key.C: Copy(); e.Handled = true; return;
        case Key.X: Cut(); e.Handled = true; return;
        case Key.V: Paste(); e.Handled = true; return;
      }
    }

    if (e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None)
    {
      Delete();
      e.Handled = true;
      return;
    }

    if (e.Key == Key.Escape && PendingTool is not null)
    {
      PendingTool = null;
      ToolUsed?.Invoke();
      e.Handled = true;
      return;
    }

    // The arrow keys move the selection one pixel a press; with Shift they resize it.
    if (!IsEditable || e.Key is not (Key.Left or Key.Right or Key.Up or Key.Down)) return;
    var (cx, cy) = e.Key switch { Key.Left => (-1, 0), Key.Right => (1, 0), Key.Up => (0, -1), _ => (0, 1) };
    var resizing = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
    var edits = new List<DesignEdit>();
    foreach (var placed in _selection.Select(Find).OfType<Placed>())
    {
      var bounds = placed.Element.Bounds;
      // The bottom-right handle decides whether resizing is allowed, so keys can resize the root
      // but never move it.
      if (resizing && CanResize(placed, 7))
        edits.Add(new SetBoundsEdit(placed.Element.Id, bounds with { Width = Math.Max(1, bounds.Width + cx), Height = Math.Max(1, bounds.Height + cy) }));
      else if (!resizing && CanMove(placed))
        edits.Add(new SetBoundsEdit(placed.Element.Id, bounds with { X = bounds.X + cx, Y = bounds.Y + cy }));
    }
    e.Handled = true;
    // No selection is requested, so the current ids stay selected when the host answers.
    RequestEdits(edits);
  }

  /// <summary>The right-click menu: alignment and size matching against the primary element (the last selected), z-order, and the clipboard commands.</summary>
  private void OnContextRequested(object? sender, ContextRequestedEventArgs e)
  {
    MenuItem Command(string header, string gesture, Action action, bool enabled = true)
    {
      var item = new MenuItem { Header = header, InputGesture = KeyGesture.Parse(gesture), IsEnabled = enabled };
      item.Click += (_, _) => action();
      return item;
    }
    MenuItem Layout(string header,
      Func<IEnumerable<DesignEdit>> edits, bool enabled = true)
    {
      var item = new MenuItem { Header = header, IsEnabled = enabled };
      item.Click += (_, _) => RequestEdits([.. edits()]);
      return item;
    }

    // A read-only surface opens no menu and leaves the request unhandled.
    if (!IsEditable) return;
    var selected = _selection.Select(Find).OfType<Placed>().ToList();
    var items = new List<object>();
    if (selected.Count > 0)
    {
      var primary = selected[^1];
      // Alignment and sizing act only on movable elements that share the primary's parent. They
      // are disabled unless the primary can move and has at least one such partner.
      var group = selected.Where(p => p.Parent == primary.Parent && CanMove(p)).ToList();
      var movable = group.Count > 1 && CanMove(primary);
      // Alignment works on stored bounds, in the parent's client space.
      var p0 = primary.Element.Bounds;
      // Every other movable element sharing the primary's parent gets the bounds the function gives it.
      IEnumerable<DesignEdit> Align(Func<Placed, DesignRect> to) =>
        group.Where(p => p != primary).Select(p => (DesignEdit)new SetBoundsEdit(p.Element.Id, to(p)));

      items.Add(new MenuItem { Header = "_Align", IsEnabled = movable, ItemsSource = new[]
      {
        Layout("_Lefts", () => Align(p => p.Element.Bounds with { X = p0.X })),
        Layout("_Centers", () => Align(p => p.Element.Bounds with { X = Math.Round(p0.X + (p0.Width - p.Element.Bounds.Width) / 2) })),
        Layout("_Rights", () => Align(p => p.Element.Bounds with { X = p0.X + p0.Width - p.Element.Bounds.Width })),
        Layout("_Tops", () => Align(p => p.Element.Bounds with { Y = p0.Y })),
        Layout("_Middles", () => Align(p => p.Element.Bounds with { Y = Math.Round(p0.Y + (p0.Height - p.Element.Bounds.Height) / 2) })),
        Layout("_Bottoms", () => Align(p => p.Element.Bounds with { Y = p0.Y + p0.Height - p.Element.Bounds.Height }))
      } });
      items.Add(new MenuItem { Header = "Make Same _Size", IsEnabled = movable, ItemsSource = new[]
      {
        Layout("_Width", () => Align(p => p.Element.Bounds with { Width = p0.Width })),
        Layout("_Height", () => Align(p => p.Element.Bounds with { Height = p0.Height })),
        Layout("_Both", () => Align(p => p.Element.Bounds with { Width = p0.Width, Height = p0.Height }))
      } });
      items.Add(new Separator());
      items.Add(Layout("Bring to _Front", () => selected.Where(CanMove).Select(p => (DesignEdit)new ChangeOrderEdit(p.Element.Id, true)), selected.Any(CanMove)));
      items.Add(Layout("Send to Bac_k", () => selected.Where(CanMove).Select(p => (DesignEdit)new ChangeOrderEdit(p.Element.Id, false)), selected.Any(CanMove)));
      items.Add(new Separator());
    }
    items.Add(Command("Cu_t", "Ctrl+X", Cut, CanCopySelection));
    items.Add(Command("_Copy", "Ctrl+C", Copy, CanCopySelection));
    items.Add(Command("_Paste", "Ctrl+V", Paste, CanPaste));
    items.Add(Command("_Delete", "Delete", Delete, CanDelete));
    new ContextMenu { ItemsSource = items }.Open(this);
    e.Handled = true;
  }

  /// <summary>One drawn element: its frame, clip, ambient values, depth, parent with that parent's client area, and whether it sits in the component tray.</summary>
  internal sealed record Placed(DesignElement Element, Avalonia.Rect Bounds, Avalonia.Rect Clip, Ambient Ambient, int Depth, DesignElement? Parent, Avalonia.Rect ParentClient, bool InTray = false);

  /// <summary>The build's drawing of the element view: the image, the bounds each element was drawn at, and the gridlines of its grids.</summary>
  internal sealed record LiveDrawing(IImage Image, IReadOnlyDictionary<string, Avalonia.Rect> Bounds, IReadOnlyDictionary<string, LayoutEngine.GridLines> Grids);

  /// <summary>
  /// Move drags the selection, Resize drags one handle, Box is a rubber band started on the root,
  /// and Draw is the band for a pending control.
  /// </summary>
  private enum DragKind { Move, Resize, Box, Draw }

  /// <summary>
  /// Start is the press point. Elements are the placed entries as they were at the press and are
  /// not refreshed while previews rebuild the placement, so every preview is computed from
  /// press-time frames. Handle is set only for Resize.
  /// </summary>
  private sealed record Drag(DragKind Kind, Point Start, IReadOnlyList<Placed> Elements, int Handle = -1)
  {
    public bool Moved { get; set; }
  }
}
