/*
 * Renders a serialized UI description to a PNG and reports where each identified element landed,
 * working either from a tree of WinForms nodes or from WPF XAML. WinFormsDrawing builds a
 * borderless off-screen Form, creates controls and toolstrip items by type name through
 * reflection, applies typed property values, then paints the form and each child over it. It turns
 * every recorded id into form-client coordinates. WpfDrawing parses the XAML, forces the root to
 * the requested size inside a white Border, measures, arranges and renders it at 96 DPI, then
 * measures named elements relative to the root. Both return a base64 PNG plus an ordinal-keyed map
 * of id to [x, y, width, height].
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using Forms = System.Windows.Forms;
using StringComparer = System.StringComparer;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Label = System.Windows.Forms.Label;
using Padding = System.Windows.Forms.Padding;

namespace TordaTia.DesignHost;

static class WinFormsDrawing
{
    public static Response Draw(Request request)
    {
        // A missing root throws before any Form is created.
        Node root = request.Root ?? throw new InvalidOperationException("There's no form to draw.");
        // Sizes are rounded and clamped to at least 1, so 0.4 becomes 1 and -5 becomes 1, keeping
        // the bitmap dimensions positive.
        Size size = new(Math.Max(1, (int)Math.Round(request.Width)),
                        Math.Max(1, (int)Math.Round(request.Height)));

        // The far-off location keeps the shown form out of sight, and AutoScaleMode.None stops
        // pixel sizes from being rescaled.
        Form form = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            ShowInTaskbar = false,
            ClientSize = size,
            AutoScaleMode = AutoScaleMode.None,
        };

        using (form)
        {
            // Maps node ids to the created Control or ToolStripItem for the bounds pass; a
            // duplicate id overwrites the earlier entry.
            Dictionary<string, object> controls = new Dictionary<string, object>(StringComparer.Ordinal);
            // These form-level properties stay under this method's control, so node values can't
            // resize, move or re-border the render surface.
            SetProperties(form, root.Properties,
                          [
                              "ClientSize", "Size", "Location", "Text", "FormBorderStyle", "WindowState",
                              "StartPosition", "AutoScaleDimensions", "AutoScaleMode",
                          ]);
            form.SuspendLayout();
            // Each Add ends with SendToBack, so the first child ends up frontmost.
            foreach (Node child in root.Children) Add(form, child, controls);
            // Size last: SuspendLayout/ResumeLayout's layout pass pushes the form back to its
            // backable size, clipping the draw so the shapes don't fill the image.
            form.ClientSize = size;
            form.ResumeLayout(true);
            form.Show();             // off-screen: shown only so Dock/Anchor resolve
            form.PerformLayout();

            using Bitmap bitmap = new Bitmap(size.Width, size.Height);
            // This paints only the form's own surface across the full bitmap.
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, size));
            // Mono's DrawToBitmap paints the form alone, without its children: each is drawn over it, back to front.
            using (Graphics graphics = Graphics.FromImage(bitmap)) DrawChildren(form, form, graphics);

            Dictionary<string, double[]> bounds = new(StringComparer.Ordinal);
            foreach (var (id, element) in controls)
            {
                if (element is Forms.Control control)
                {
                    if (!control.Visible || control.Parent is null) continue;
                    // The control's parent-relative location goes through screen space into
                    // form-client space, so a button at (10,5) in a panel at (20,30) reports
                    // (30,35), borders aside.
                    Point location = form.PointToClient(control.Parent.PointToScreen(control.Location));
                    bounds[id] = [location.X, location.Y, control.Width, control.Height];
                }
                else if (element is ToolStripItem item && item.Owner is ToolStrip strip)
                {
                    // Item bounds are relative to the owning strip. Dropdown subitems were never
                    // put into the map, so they report no bounds.
                    Point location = form.PointToClient(strip.PointToScreen(item.Bounds.Location));
                    bounds[id] = [location.X, location.Y, item.Width, item.Height];
                }
            }

            form.Hide();
            using MemoryStream stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return new Response { Png = Convert.ToBase64String(stream.ToArray()), Bounds = bounds };
        }
    }

    // Adds one node to whatever parent is being built: controls are sized from the studio's layout,
    // toolstrip items handle the MenuStrip/ToolStrip/StatusStrip flavors, and the rest get a
    // placeholder so the tree's shape is still honest in the render.
    static void Add(Forms.Control parent, Node node, Dictionary<string, object> controls)
    {
        // Under a ToolStrip, a node becomes an item rather than a control, and unknown types fall
        // back to ToolStripLabel.
        if (parent is Forms.ToolStrip strip)
        {
            ToolStripItem item = Create<ToolStripItem>(node.Type) ?? new ToolStripLabel();
            SetProperties(item, node.Properties);
            strip.Items.Add(item);
            controls[node.Id] = item;
            // Only one level of dropdown children is built. Deeper nodes are ignored, and an
            // unknown subitem type becomes a menu item captioned with the child's id.
            if (item is ToolStripDropDownItem dropDown)
                foreach (Node child in node.Children)
                {
                    var subitems = dropDown.DropDownItems;
                    ToolStripItem subitem = Create<ToolStripItem>(child.Type) ?? new ToolStripMenuItem(child.Id);
                    SetProperties(subitem, child.Properties);
                    subitems.Add(subitem);
                }
            // Returns early so strip items never take the node's X/Y/Width/Height.
            return;
        }

        Forms.Control control = Create<Forms.Control>(node.Type) ?? Placeholder(node.Type);
        control.Bounds = new Rectangle((int)Math.Round(node.X), (int)Math.Round(node.Y),
                                       (int)Math.Round(node.Width), (int)Math.Round(node.Height));
        // Location, Size and Name are skipped so the node's properties can't override the layout
        // bounds just set.
        SetProperties(control, node.Properties, "Location", "Size", "Name");
        controls[node.Id] = control;

        // Children go in before the parent so the z-order matches the studio (top = first child);
        // SuspendLayout keeps docked children from each re-docking through the parent.
        control.SuspendLayout();
        foreach (Node child in node.Children) Add(control, child, controls);
        control.ResumeLayout(false);
        parent.Controls.Add(control);
        // SendToBack puts each newly added control behind its earlier siblings, which keeps the
        // first child on top.
        control.SendToBack();
    }

    static void DrawChildren(Forms.Control parent, Form form, Graphics graphics)
    {
        // Controls index 0 is the top of the z-order, so walking from the last index paints back
        // to front and later draws cover earlier ones.
        for (int i = parent.Controls.Count - 1; i >= 0; i--)
        {
            Forms.Control child = parent.Controls[i];
            // A hidden child is skipped along with its whole subtree. Zero-sized ones are skipped
            // because a bitmap needs positive dimensions.
            if (!child.Visible || child.Width <= 0 || child.Height <= 0) continue;
            using (Bitmap part = new Bitmap(child.Width, child.Height))
            {
                child.DrawToBitmap(part, new Rectangle(Point.Empty, child.Size));
                graphics.DrawImage(part, form.PointToClient(parent.PointToScreen(child.Location)));
            }
            // Recursing after the child is drawn lets grandchildren paint over their parent.
            DrawChildren(child, form, graphics);
        }
    }

    static T? Create<T>(string type) where T : class
    {
        // A name without a dot is qualified with the WinForms namespace, so "Button" becomes
        // "System.Windows.Forms.Button".
        string full = type.Contains(".") ? type : "System.Windows.Forms." + type;   // bare names are the built-ins's own
        // Only the WinForms assembly is searched, so a type from another assembly resolves to
        // null.
        Type? candidate = typeof(Forms.Control).Assembly.GetType(full);
        // Returns null when the type is missing, isn't a T, or lacks a parameterless constructor;
        // callers then substitute a fallback.
        if (candidate is null || !typeof(T).IsAssignableFrom(candidate) || candidate.GetConstructor(Type.EmptyTypes) is null) return null;
        return (T)Activator.CreateInstance(candidate)!;
    }

    /// <summary>
    /// A grey bordered label showing the type name stands in for a type that couldn't be created.
    /// </summary>
    static Forms.Control Placeholder(string type) => new Label
    {
        Text = type,
        BorderStyle = BorderStyle.FixedSingle,
        TextAlign = ContentAlignment.MiddleCenter,
        ForeColor = Color.DimGray,
        BackColor = Color.FromArgb(236, 236, 236),
    };

    // Applies typed values straight to settable public properties; the name can be dotted to
    // reach a nested one (SplitContainer.Panel1.Padding). A bad value just skips that property.
    static void SetProperties(object target, Dictionary<string, Value> properties, params string[] skip)
    {
        foreach (var (name, value) in properties)
        {
            // Skip names are matched exactly and case-sensitively.
            if (skip.Contains(name)) continue;
            try
            {
                object owner = target;
                // "Panel1.Padding" reads Panel1 from the target, then sets Padding on that object.
                string[] path = name.Split('.');
                foreach (string segment in path.Take(path.Length - 1))
                    owner = owner.GetType().GetProperty(segment)?.GetValue(owner)
                            ?? throw new MissingMemberException(segment);
                PropertyInfo? property = owner.GetType().GetProperty(path[path.Length - 1],
                                              BindingFlags.Public | BindingFlags.Instance);
                // Missing or read-only properties are skipped without error.
                if (property is null || !property.CanWrite) continue;
                object? converted = ConvertValue(value, property.PropertyType);
                // A null conversion means the kind and type didn't match, so the property is left
                // unchanged.
                if (converted is null) continue;
                // Exceptions thrown by a setter arrive wrapped in TargetInvocationException and
                // are swallowed below. Exception types outside the caught list propagate to Draw's
                // caller.
                property.SetValue(owner, converted);
            }
            catch (Exception error) when (error is ArgumentException or InvalidOperationException
                or MissingMemberException or TargetInvocationException or FormatException
                or InvalidCastException or OverflowException or Win32Exception) { }
        }
    }

    // JSON kind vs. CLR type: a string for strings, numbers for the numeric types and enums,
    // flags for bools, and the struct encodings for colours, fonts, sizes, points, and spacing.
    static object? ConvertValue(Value value, Type type)
    {
        // Null numbers become an empty array, so every numeric guard fails and the result is null
        // instead of an index error.
        double[] numbers = value.Numbers ?? [];
        // Number-to-enum casts through int, so 2 yields the member valued 2. Number-to-primitive
        // uses Convert rounding, so 3.7 becomes an int 4, and out-of-range values throw
        // OverflowException. A known colour name wins over the ARGB numbers, which are read as A,
        // R, G, B. Font numbers are size, then bold, italic and underline flags (any value above
        // 0). Size and Point truncate, so 10.9 becomes 10. Spacing is left, top, right, bottom.
        return value.Kind switch
        {
            "text" when type == typeof(string) || type == typeof(object) => value.Text,
            "bool" when type == typeof(bool) => value.Flag,
            "number" when numbers.Length > 0 && type.IsEnum => Enum.ToObject(type, (int)numbers[0]),
            "number" when numbers.Length > 0 && (type.IsPrimitive || type == typeof(decimal))
                => Convert.ChangeType(numbers[0], type, System.Globalization.CultureInfo.InvariantCulture),
            "enum" when type.IsEnum && value.Text is { } name => Enum.Parse(type, name),
            "color" when type == typeof(Color) && numbers.Length == 4 =>
            Color.FromName(value.Text ?? "") is { IsKnownColor: true } known ? known
                : Color.FromArgb((int)numbers[0], (int)numbers[1], (int)numbers[2], (int)numbers[3]),
            "font" when type == typeof(Font) && numbers.Length == 4 && value.Text is { } family =>
                new Font(family, (float)numbers[0],
                         (numbers[1] > 0 ? FontStyle.Bold : 0)
                         | (numbers[2] > 0 ? FontStyle.Italic : 0)
                         | (numbers[3] > 0 ? FontStyle.Underline : 0)),
            "size" when type == typeof(Size) && numbers.Length == 2
                => new Size((int)numbers[0], (int)numbers[1]),
            "point" when type == typeof(Point) && numbers.Length == 2
                => new Point((int)numbers[0], (int)numbers[1]),
            "spacing" when type == typeof(Padding) && numbers.Length == 4
                => new Padding((int)numbers[0], (int)numbers[1], (int)numbers[2], (int)numbers[3]),
            _ => null,
        };
    }
}

static class WpfDrawing
{
    // A whole-tree measure+arrange pass leaves unrealized elements at zero, including the
    // nextline content inside a collapsed Expander; only drawn elements are trusted as-is.
    static bool Shown(FrameworkElement element, FrameworkElement root)
    {
        // Walks up the visual tree from the element, failing on any Hidden or Collapsed ancestor;
        // the root itself is not checked.
        for (DependencyObject? current = element; current is not null && current != root;
             current = VisualTreeHelper.GetParent(current))
            if (current is UIElement ui && ui.Visibility != Visibility.Visible) return false;
        return true;
    }

    public static Response Draw(Request request)
    {
        FrameworkElement root = XamlReader.Parse(request.Xaml ?? throw new InvalidOperationException("There's no XAML to draw.")) as FrameworkElement
                                 ?? throw new InvalidOperationException("The XAML isn't an element.");

        // Unlike the WinForms path the size isn't rounded, only clamped to at least 1.
        System.Windows.Size size = new(Math.Max(1, request.Width), Math.Max(1, request.Height));
        root.Width = size.Width;   // a huge control (a MenuStrip...) stuck at Auto would render on one line,
        root.Height = size.Height; // off the image under the white base, so the root gets the whole image

        // The white background makes areas the XAML leaves transparent come out white in the PNG.
        Border backing = new Border { Background = System.Windows.Media.Brushes.White, Child = root };
        // RenderTargetBitmap draws the current layout, so measure and arrange must run before
        // Render.
        backing.Measure(size);
        backing.Arrange(new Rect(size));
        backing.UpdateLayout();

        // Pixel dimensions round up, so a 300.2 wide request gives 301 pixels. At 96 DPI one
        // layout unit is one pixel, so reported bounds line up with the image.
        RenderTargetBitmap bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height),
                                                           96, 96, PixelFormats.Pbgra32);
        bitmap.Render(backing);

        Dictionary<string, double[]> bounds = new(StringComparer.Ordinal);
        // Names maps ids to XAML element names; if it is null, no bounds are reported.
        foreach (var (id, name) in request.Names ?? new Dictionary<string, string>())
        {
            // The IsDescendantOf check guards TransformToAncestor, which throws when root isn't an
            // ancestor.
            if (root.FindName(name) is not FrameworkElement element || !Shown(element, root)
                || !element.IsDescendantOf(root)) continue;
            GeneralTransform transform = element.TransformToAncestor(root);
            // The element's top-left in root coordinates equals its image position, since the
            // Border adds no offset.
            System.Windows.Point origin = transform.Transform(new System.Windows.Point(0, 0));
            bounds[id] = [origin.X, origin.Y, element.ActualWidth, element.ActualHeight];
        }

        // The Pbgra32 render is encoded as a single-frame PNG.
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using MemoryStream stream = new MemoryStream();
        encoder.Save(stream);
        return new Response { Png = Convert.ToBase64String(stream.ToArray()), Bounds = bounds };
    }
}
