/*
 * Draws a schematic of each element on the design surface with Avalonia drawing calls, picking a
 * glyph from the element's kind and reading its captions, colours, check state and values from its
 * named properties. Draw is the entry point: it removes accelerator markup through Text, greys the
 * foreground when Enabled says the element is off, then paints the element itself or hands it to
 * helpers such as DrawField, DrawToggle, DrawTabs, DrawBarItems and DrawChart. Every piece of text
 * goes through Layout, so MeasureText, MeasureRun and BarItems measure with the same font settings
 * that drawing uses. BarItems, TableColumns, ListItems, ClientArea and WindowFrame are public and
 * return the same rectangles Draw paints into, so other code can place children where the glyphs
 * appear. The class keeps no mutable state; its colours are read-only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views.Designer;

/// <summary>
/// Schematic rendering of a design element through a <see cref="DrawingContext"/>. Glyphs are drawn from the
/// element's properties rather than loaded from assets.
/// </summary>
internal static class BuiltInRenderer
{
    // The caption height and the frame border around a form's client area.
    public const double TitleBar = 31;
    /// <summary>
    /// ClientArea and WindowFrame apply TitleBar and FrameBorder in opposite directions: a 300x200
    /// form gets a 302x232 window frame, and ClientArea of that 302x232 rectangle gives back
    /// 300x200, starting 1 px in and 31 px down.
    /// </summary>
    public const double FrameBorder = 1;

    /// <summary>
    /// Shared palette: a light outline for frames, a darker line for field edges and dividers, the
    /// blue used for checked toggles and slider thumbs, and the grey used for disabled text.
    /// </summary>
    private static readonly Color Border = Color.FromRgb(196, 196, 196);
    private static readonly Color FieldBorder = Color.FromRgb(138, 138, 138);
    private static readonly Color Accent = Color.FromRgb(0, 95, 184);
    private static readonly Color Disabled = Color.FromRgb(160, 160, 160);
    private static readonly Color Window = Colors.White;

    /// <summary>
    /// Alpha is copied along with the colour channels, so a translucent design colour stays
    /// translucent when drawn.
    /// </summary>
    public static Color ToColor(DesignColor color) => Color.FromArgb(color.A, color.R, color.G, color.B);

    /// <summary>
    /// Tries the names in the given order and returns the first value that is not null. Earlier
    /// names win, so a WinForms spelling listed first takes priority over its WPF or lower-case
    /// spelling. Returns null when none of the names is set.
    /// </summary>
    public static DesignValue? Get(DesignElement element, params string[] names)
    {
        foreach (var name in names)
        {
            var value = element[name];
            if (value is not null) return value;
        }
        return null;
    }

    /// <summary>The visible text, with the designer's accelerator markup removed: WinForms labels use <c>&amp;</c> /
    /// <c>&amp;&amp;</c>, WPF labels use <c>_</c> / <c>__</c> (and the <c>Header</c>/<c>Content</c> content model).</summary>
    public static string Text(DesignElement element)
    {
        // The \x01 placeholder keeps a doubled ampersand as a literal one while single ampersands
        // are removed: "Save && E&xit" becomes "Save \x01 E&xit", then "Save \x01 Exit", then
        // "Save & Exit".
        if (element["Text"] is DesignText t) return t.Value.Replace("&&", "\x01").Replace("&", "").Replace("\x01", "&");
        // Reached only when Text holds no DesignText. Doubled underscores are kept the same way,
        // so "Save __ E_xit" shows as "Save _ Exit".
        if (Get(element, "Content", "Header", "Title") is DesignText c) return c.Value.Replace("__", "\x01").Replace("_", "").Replace("\x01", "_");
        // Lower-case property names are returned as written, with no accelerator markup removed.
        if (Get(element, "text", "title", "tabTitle") is DesignText w) return w.Value;
        // No text property gives an empty string, which DrawString treats as nothing to draw.
        return "";
    }

    /// <summary>
    /// An element counts as disabled only when one of the enabled names holds a false DesignBool or
    /// "disable" holds a true one. A missing property, or one of another value type, leaves it
    /// enabled.
    /// </summary>
    private static bool Enabled(DesignElement element) => (Get(element, "Enabled", "IsEnabled", "enabled") is not DesignBool e || e.Value)
                                                          && (element["disable"] is not DesignBool d || !d.Value);

    /// <summary>The rendered size of a piece of text, so the layout engine sizes controls to their captions.</summary>
    public static Size MeasureText(string text, Ambient ambient)
    {
        // Empty text is laid out as a single space so the returned height is that of one text
        // line, while the width is still reported as 0.
        var glyphs = Layout(text.Length == 0 ? " " : text, ambient, Colors.Black);
        // The width includes trailing whitespace, so a caption ending in spaces is sized with
        // those spaces counted.
        return new Size(text.Length == 0 ? 0 : glyphs.WidthIncludingTrailingWhitespace, glyphs.Height);
    }

    /// <summary>Width, height and baseline of one text <see cref="DesignTextFragment"/>, for laying out rich labels.</summary>
    public static (double Width, double Height, double Baseline) MeasureRun(string text, Ambient ambient)
    {
        // Unlike MeasureText, empty text is not replaced by a space. The baseline is returned so
        // fragments of different sizes can be lined up on a common baseline.
        var glyphs = Layout(text, ambient, Colors.Black);
        return (glyphs.WidthIncludingTrailingWhitespace, glyphs.Height, glyphs.Baseline);
    }

    /// <summary>
    /// A "fill" colour on the element overrides the foreground, including the grey used when the
    /// element is disabled.
    /// </summary>
    private static Color RunColor(DesignElement element, Color fore) =>
        element["fill"] is DesignColor fill ? ToColor(fill) : fore;

    /// <summary>The rectangle a container's children are laid out in: the full bounds for controls, but the area
    /// inside a window's title bar and <see cref="FrameBorder"/> for a form, whose origin is the caption's corner.</summary>
    public static Rect ClientArea(DesignElement element, Rect bounds) => element.Kind == DesignControlKind.Form
        ? new Rect(bounds.X + FrameBorder, bounds.Y + TitleBar, Math.Max(0, bounds.Width - 2 * FrameBorder),
            Math.Max(0, bounds.Height - TitleBar - FrameBorder))
        : bounds;

    /// <summary>The window's visible frame on the desktop: the caption and 1 px border plus its client area, so the
    /// form appears at its declared size with its content below the title bar.</summary>
    public static Rect WindowFrame(DesignElement window, Point origin) => new(
        origin.X, origin.Y,
        window.Bounds.Width + 2 * FrameBorder, window.Bounds.Height + TitleBar + FrameBorder);

    /// <summary>Draws one element into <paramref name="bounds"/> (absolute, top-left, device-independent pixels)
    /// using the element's properties.</summary>
    public static void Draw(DrawingContext context, DesignElement element, Rect bounds, Ambient ambient)
    {
        // The caption is worked out once for every kind, even for kinds that never draw it.
        var text = Text(element);
        // Most kinds draw their text in this colour. The form caption, links and the fallback box
        // pick their own colours.
        var fore = Enabled(element) ? ambient.Fore : Disabled;
        switch (element.Kind)
        {
            case DesignControlKind.Form:
                // The form fills its whole bounds (client + caption) with its own colours.
                context.DrawRectangle(new SolidColorBrush(ambient.Back), new Pen(new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70))), bounds);
                // The caption strip is the top TitleBar pixels of bounds, because a form's bounds
                // here include its caption, as WindowFrame produces.
                var title = new Rect(bounds.X, bounds.Y, bounds.Width, TitleBar);
                // Deflating by FrameBorder keeps the grey outline drawn just above visible around
                // the white caption.
                context.FillRectangle(Brushes.White, title.Deflate(FrameBorder));
                // The 140 px right inset keeps the title clear of the caption buttons, whose
                // glyphs reach 120 px in from the right edge. Ambient.Default is used so the
                // caption font does not follow the form's own font.
                DrawString(context, text, title.Deflate(new Thickness(10, 0, 140, 0)), Ambient.Default, Colors.Black, centerVertically: true);
                DrawCaptionButtons(context, title);
                break;

            // a panel with a border style draws its fill and a solid frame
            case DesignControlKind.Panel when element["BorderStyle"] is DesignEnum border && border.Value is "FixedSingle" or "Fixed3D":
                // Bordered panels always paint their fill, unlike plain labels, which paint it
                // only when a background colour is set.
                Fill(context, element, bounds, ambient);
                // Deflating by half a pixel centres the 1 px stroke on the pixel row just inside
                // the bounds, so it is not blurred across two rows.
                context.DrawRectangle(new Pen(new SolidColorBrush(FieldBorder)), bounds.Deflate(0.5));
                break;

            // Reached only by panels without a FixedSingle or Fixed3D border, because the guarded
            // case above is tested first.
            case DesignControlKind.Panel:
            case DesignControlKind.TabPage:
                // Other panels and tab pages: their fill with a dashed outline.
                Fill(context, element, bounds, ambient);
                // The outline is a half-transparent dashed grey, so the panel's extent shows on
                // the surface without looking like a real border.
                context.DrawRectangle(new Pen(new SolidColorBrush(Color.FromArgb(0x90, 128, 128, 128)), dashStyle: DashStyle.Dash), bounds.Deflate(0.5));
                break;

            case DesignControlKind.GroupBox:
            {
                // The fill is painted first so the caption's backing rectangle below matches the
                // area around it.
                Fill(context, element, bounds, ambient);
                var glyphs = Layout(text, ambient, fore);
                // The frame starts half a text line down so the caption sits on its top edge: a 16
                // px high caption puts the frame's top at Y + 8.
                var top = (double)bounds.Y + glyphs.Height / 2;
                // Subtracting the caption offset keeps the frame's bottom at the bottom of bounds
                // rather than pushing it past it.
                var frame = new Rect(bounds.X + 0.5, top + 0.5, bounds.Width - 1, bounds.Height - (top - bounds.Y) - 1);
                context.DrawRectangle(null, new Pen(new SolidColorBrush(Border)), frame, 4, 4);
                if (text.Length > 0)
                {
                    // Painting the background behind the caption hides the frame line under the
                    // text. The patch starts at X + 6 and is 4 px wider than the text drawn at X +
                    // 8, leaving a 2 px gap on each side.
                    context.FillRectangle(new SolidColorBrush(ambient.Back), new Rect(bounds.X + 6, bounds.Y, glyphs.Width + 4, glyphs.Height));
                    context.DrawText(glyphs, new Point(bounds.X + 8, bounds.Y));
                }
                break;
            }

            case DesignControlKind.TabControl:
                DrawTabs(context, element, bounds, ambient);
                break;

            case DesignControlKind.Button:
            {
                // A BackColor or Background colour is used only when UseVisualStyleBackColor is
                // not true, so a missing UseVisualStyleBackColor still lets the colour show.
                // Without a colour the face is near-white.
                var face = Get(element, "BackColor", "Background") is DesignColor fl && element["UseVisualStyleBackColor"] is not DesignBool { Value: true }
                    ? ToColor(fl)
                    : Color.FromRgb(253, 253, 253);
                context.DrawRectangle(new SolidColorBrush(face), new Pen(new SolidColorBrush(Color.FromRgb(208, 208, 208))), bounds.Deflate(0.5), 4);
                DrawString(context, text, bounds.Deflate(new Thickness(4, 0)), ambient, fore, centerVertically: true, center: true);
                break;
            }

            case DesignControlKind.Text:
                // With fragments, each run is drawn at its own offset relative to the element's
                // top-left corner, and no fill is painted.
                var runs = element.Fragments;
                if (runs is not null)
                    // Rich label: each run paints at its own offset inside the element.
                    foreach (var run in runs)
                        context.DrawText(Layout(run.Text, ambient, RunColor(element, fore)),
                            new Point(bounds.X + run.Bounds.X, bounds.Y + run.Bounds.Y));
                else
                {
                    // Plain labels paint a background only when they declare one, so they are
                    // otherwise transparent over their parent.
                    Fill(context, element, bounds, ambient, onlyWhenSet: true);
                    // The "fill" colour is honoured only for elements whose type is exactly
                    // "Text"; other labels use the foreground colour.
                    DrawString(context, text, bounds, ambient, element.Type == "Text" ? RunColor(element, fore) : fore);
                }
                break;

            case DesignControlKind.Link:
                // Links are always underlined, and use LinkColor or a default blue whatever their
                // enabled state.
                DrawString(context, text, bounds, ambient with { Underline = true }, element["LinkColor"] is DesignColor link
                    ? ToColor(link) : Color.FromRgb(0, 102, 204));
                break;

            case DesignControlKind.TextBox:
                DrawField(context, element, bounds);
                // Single-line boxes centre their text vertically. Multiline or AcceptsReturn boxes
                // start the text at the 3 px top inset instead.
                DrawString(context, text, bounds.Deflate(new Thickness(4, 3)), ambient, fore,
                    centerVertically: element["Multiline"] is not DesignBool { Value: true }
                                      && element["AcceptsReturn"] is not DesignBool { Value: true });
                break;

            case DesignControlKind.CheckBox:
            case DesignControlKind.RadioButton:
                DrawToggle(context, element, bounds, ambient, fore, text);
                break;

            case DesignControlKind.ComboBox:
            case DesignControlKind.NumericField:
                DrawField(context, element, bounds);
                // The 22 px right inset reserves room for the drop-down chevron.
                DrawString(context, text, bounds.Deflate(new Thickness(4, 0, 22, 0)), ambient, fore, centerVertically: true);
                // A single down chevron marks the drop-down button.
                DrawChevron(context, new Point(bounds.Right - 11, bounds.Y + Math.Min(bounds.Height, 23) / 2), down: true, fore);
                break;

            case DesignControlKind.ListBox:
            case DesignControlKind.TreeView:
            case DesignControlKind.ListView:
                DrawField(context, element, bounds);
                // Rows are clipped to the control because ListItems keeps stacking rows below the
                // bottom edge.
                using (context.PushClip(bounds))
                    foreach (var (child, item) in ListItems(element, bounds))
                        DrawString(context, Text(child), item, ambient.For(child), fore, centerVertically: true);
                break;

            case DesignControlKind.DataGrid:
                // The header strip is at most 22 px tall, the same height TableColumns gives each
                // header rectangle.
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(240, 240, 240)), new Pen(new SolidColorBrush(FieldBorder)), bounds.Deflate(0.5));
                context.FillRectangle(new SolidColorBrush(Color.FromRgb(249, 249, 249)),
                    new Rect(bounds.X + 1, bounds.Y + 1, Math.Max(0, bounds.Width - 2), Math.Min(22, Math.Max(0, bounds.Height - 2))));
                using (context.PushClip(bounds))
                    foreach (var (column, header) in TableColumns(element, bounds))
                    {
                        DrawString(context, Text(column), header.Deflate(new Thickness(4, 0)), ambient.For(column), fore, centerVertically: true, center: true);
                        // Each column ends with a vertical divider on its right edge, half a pixel
                        // in so it lands on a whole pixel.
                        context.DrawLine(new Pen(new SolidColorBrush(FieldBorder)), new Point(header.Right - 0.5, header.Y), new Point(header.Right - 0.5, header.Bottom));
                    }
                break;

            case DesignControlKind.Image:
                context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(0x90, 128, 128, 128)), dashStyle: DashStyle.Dash), bounds.Deflate(0.5));
                // The "(image)" label appears only when an Image property is set; otherwise only
                // the dashed outline is drawn.
                if (element["Image"] is not null)
                    DrawString(context, "(image)", bounds, ambient, Disabled, centerVertically: true, center: true);
                break;

            case DesignControlKind.ProgressBar:
                context.DrawRectangle(new SolidColorBrush(Color.FromRgb(230, 230, 230)), new Pen(new SolidColorBrush(Border)), bounds.Deflate(0.5), 3);
                // A numeric "progress" property is treated as a fraction with maximum 1. Otherwise
                // Maximum or maximum is used when positive, else 100. Example: Value 30 with no
                // maximum gives 30 / 100 = 0.3 of the inner width.
                var maximum = element["progress"] is DesignNumber gm ? 1.0 : Get(element, "Maximum", "maximum") is DesignNumber bm && bm.Value > 0 ? bm.Value : 100.0;
                // The value is read from Value, progress or value in that order and clamped to
                // 0..1, so out-of-range values draw an empty or a full bar.
                var value = Get(element, "Value", "progress", "value") is DesignNumber bv ? Math.Clamp(bv.Value / maximum, 0.0, 1.0) : 0.0;
                // A zero value draws no bar at all, leaving only the empty track.
                if (value > 0)
                    context.FillRectangle(new SolidColorBrush(Color.FromRgb(6, 176, 37)), new Rect(bounds.X + 1, bounds.Y + 1, (bounds.Width - 2) * value, Math.Max(0, bounds.Height - 2)), 2);
                break;

            case DesignControlKind.Slider:
                // A slider is drawn vertically only when its height exceeds 1.5 times its width,
                // so a 30x100 slider is vertical and a 100x100 one horizontal. Its value is not
                // read: the thumb sits at the bottom or at the left.
                if (bounds.Height > bounds.Width * 1.5)
                {
                    // The vertical track is centred within the first 30 px of width.
                    var vx = bounds.X + Math.Min(bounds.Width, 30) / 2;
                    context.DrawLine(new Pen(new SolidColorBrush(FieldBorder), 2), new Point(vx, bounds.Y + 8), new Point(vx, bounds.Bottom - 8));
                    context.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Accent), 4), new Point(vx, bounds.Bottom - 10), 7, 7);
                }
                else
                {
                    // The horizontal track is centred within the first 30 px of height.
                    var cy = bounds.Y + Math.Min(bounds.Height, 30) / 2;
                    context.DrawLine(new Pen(new SolidColorBrush(FieldBorder), 2), new Point(bounds.X + 8, cy), new Point(bounds.Right - 8, cy));
                    context.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Accent), 4), new Point(bounds.X + 10, cy), 7, 7);
                }
                break;

            case DesignControlKind.NumericUpDown:
                DrawField(context, element, bounds);
                // The value is formatted with the current culture, or shown as "0" when Value is
                // not a number. The text top assumes a line about 12 px high.
                context.DrawText(Layout((element["Value"] as DesignNumber)?.Value.ToString(CultureInfo.CurrentCulture) ?? "0", ambient, fore),
                    new Point(bounds.X + 4, bounds.Y + (bounds.Height - 12) / 2));
                // The up chevron sits at 30% of the height and the down chevron at 70%.
                DrawChevron(context, new Point(bounds.Right - 11, bounds.Y + bounds.Height * 0.3), false, fore);
                DrawChevron(context, new Point(bounds.Right - 11, bounds.Y + bounds.Height * 0.7), true, fore);
                break;

            // Bar containers (WinForms ToolStrip / WPF ToolBar) draw as a flat control-coloured strip, their items
            // laid left to right, each as wide as its own text.
            case DesignControlKind.ToolBar:
            {
                // A ToolStrip gets a lighter strip and other bars a darker grey; a BackColor or
                // Background colour overrides either.
                var back = element.Type != "ToolStrip"
                    ? Color.FromRgb(202, 202, 202)
                    : Color.FromRgb(240, 240, 240);
                var face = Get(element, "BackColor", "Background") is DesignColor barColor ? ToColor(barColor) : back;
                context.DrawRectangle(new SolidColorBrush(face), new Pen(new SolidColorBrush(Border)), bounds.Deflate(0.5));
                DrawBarItems(context, element, bounds, ambient);
                break;
            }

            // These kinds draw nothing themselves; their parent list, bar or table paints them.
            case DesignControlKind.ListViewItem:
            case DesignControlKind.BarItem:
            case DesignControlKind.Column:
                // items are drawn by their list, bar or table
                break;

            case DesignControlKind.StatusStrip:
                // A status strip paints a flat background and then its items, with no outline.
                context.FillRectangle(new SolidColorBrush(Color.FromRgb(240, 240, 240)), bounds);
                DrawBarItems(context, element, bounds, ambient);
                break;

            case DesignControlKind.MenuStrip:
                // A menu strip is a darker flat band with its items on it.
                context.FillRectangle(new SolidColorBrush(Color.FromRgb(224, 224, 224)), bounds);
                DrawBarItems(context, element, bounds, ambient);
                break;

            case DesignControlKind.Separator:
                // A square or wider separator is a horizontal line, a taller one a vertical line.
                // Rounding and adding 0.5 puts the 1 px line on a single pixel.
                context.DrawLine(new Pen(new SolidColorBrush(Border)),
                    bounds.Width >= bounds.Height ? new Point(bounds.X, Math.Round(bounds.Y + bounds.Height / 2) + 0.5) : new Point(Math.Round(bounds.X + bounds.Width / 2) + 0.5, bounds.Y),
                    bounds.Width >= bounds.Height ? new Point(bounds.Right, Math.Round(bounds.Y + bounds.Height / 2) + 0.5) : new Point(Math.Round(bounds.X + bounds.Width / 2) + 0.5, bounds.Bottom));
                break;

            case DesignControlKind.Chart:
                DrawChart(context, element, bounds, ambient);
                break;

            default:
                // Elements with parseable geometry are drawn as that shape; anything else falls
                // through to the labelled box.
                if (ShapeOf(element) is { } shape)
                {
                    // A shape draws its own geometry, translated from its layout origin to the control's place.
                    var solid = element.Type is "Box" or "Cylinder" or "Sphere";
                    // Fill rule: an explicit fill wins; lines and polylines get none; Box,
                    // Cylinder and Sphere are light grey; other shapes are black.
                    IBrush? brush = Get(element, "fill") is DesignColor shapeFill
                        ? new SolidColorBrush(ToColor(shapeFill))
                        : element.Type is "Line" or "Polyline" ? null
                        : solid ? new SolidColorBrush(Color.FromRgb(211, 211, 211)) : Brushes.Black;
                    // Stroke rule: an explicit stroke wins; lines and polylines are black, the
                    // solid types dim grey, and other shapes get no outline.
                    IBrush? stroke = Get(element, "stroke") is DesignColor shapeStroke ? new SolidColorBrush(ToColor(shapeStroke))
                        : element.Type is "Line" or "Polyline" ? Brushes.Black : solid ? Brushes.DimGray : null;
                    var width = Get(element, "strokeWidth") is DesignNumber sw ? sw.Value : 1;
                    // The translation moves the geometry's own top-left to the control's: a path
                    // whose bounds start at (10, 20), drawn in bounds at (100, 50), shifts by (90,
                    // 30).
                    using (context.PushTransform(Matrix.CreateTranslation(bounds.X - shape.Bounds.X, bounds.Y - shape.Bounds.Y)))
                        context.DrawGeometry(brush, stroke is null ? null : new Pen(stroke, width), shape);
                    break;
                }
                // anything else: a dashed box with its type name
                context.DrawRectangle(new SolidColorBrush(Color.FromArgb(24, 128, 128, 128)),
                    new Pen(new SolidColorBrush(Color.FromRgb(144, 144, 144)), dashStyle: DashStyle.Dash), bounds.Deflate(0.5));
                // The fallback box shows the element's type name in the default font so unknown
                // kinds can still be identified.
                DrawString(context, element.Type, bounds.Deflate(4), Ambient.Default, Color.FromRgb(96, 96, 96), centerVertically: true);
                break;
        }
    }

    /// <summary>Each bar item's text where <see cref="BarItems"/> places it; a separator is a vertical line. Any other
    /// child draws itself there.</summary>
    private static void DrawBarItems(DrawingContext context, DesignElement bar, Rect bounds, Ambient ambient)
    {
        // BarItems gives the same rectangles used when the bar is measured and laid out, so the
        // text lands where layout expects it.
        foreach (var (child, item) in BarItems(bar, bounds, ambient))
        {
            // Children that are not bar items get a slot in the sequence but are not painted here.
            if (child.Kind != DesignControlKind.BarItem)
                continue;
            // A separator is a vertical line through its 6 px slot, inset 3 px at the top and
            // bottom.
            if (child.Type == "ToolStripSeparator")
            {
                context.DrawLine(new Pen(new SolidColorBrush(Border)), new Point(item.Center.X, item.Y + 3), new Point(item.Center.X, item.Bottom - 3));
                continue;
            }
            var ci = ambient.For(child);
            // Each item checks its own enabled state, so one disabled item greys out without
            // affecting the bar.
            var childFore = Enabled(child) ? ci.Fore : Disabled;
            DrawString(context, Text(child), item.Deflate(new Thickness(6, 0)), ci, childFore, centerVertically: true);
        }
    }

    /// <summary>The items a <paramref name="bar"/> draws left to right: each takes its own label's width, each as
    /// tall as this bar allows.</summary>
    public static IEnumerable<(DesignElement Item, Rect Bounds)> BarItems(DesignElement bar, Rect bounds, Ambient ambient)
    {
        // Items start 2 px in from the left and are never wrapped, so items past the right edge
        // still get rectangles beyond it.
        var x = bounds.X + 2;
        foreach (var child in bar.Children)
        {
            // Separators are 6 px wide. Other items are their label width plus 12, matching the 6
            // px side insets used when drawing. A 40 px label gives a 52 px item. A check box or radio
            // button takes 19, the room its box leaves before the label.
            var width = child.Type == "ToolStripSeparator" ? 6
                      : Layout(Text(child), ambient.For(child), Colors.Black).Width
                        + (child.Kind is DesignControlKind.CheckBox or DesignControlKind.RadioButton ? 19 : 12);
            // Each item is inset 1 px from the top and bottom of the bar; the height is never
            // negative.
            yield return (child, new Rect(x, bounds.Y + 1, width, Math.Max(0, bounds.Height - 2)));
            x += width;
        }
    }

    /// <summary>The columns a <paramref name="table"/> (DataGrid) draws in its header row: each takes its declared
    /// width, or 80; stretched columns without one share what the others leave up to the surface's edge.</summary>
    public static IEnumerable<(DesignElement Column, Rect Bounds)> TableColumns(DesignElement table, Rect bounds)
    {
        // Columns start 1 px inside the grid's outline.
        var x = bounds.X + 1;
        // Only columns with a slot, no declared width and Stretch alignment share the leftover
        // width. A column with no slot at all counts as a fixed 80.
        var fluid = table.Children.Count(child => child.Slot is { Width: null, HorizontalAlignment: DesignAlignment.Stretch });
        // Example: a 402 px grid with a 100 px column, a column without a slot (80) and two
        // stretched ones gives (402 - 2 - 180) / 2 = 110 each. Leftover width is never negative,
        // so overfull grids give stretched columns 0.
        var share = fluid == 0 ? 0 : Math.Max(0d, bounds.Width - 2 - table.Children.Sum(child => child.Slot?.Width ?? (child.Slot?.HorizontalAlignment == DesignAlignment.Stretch ? 0 : 80))) / fluid;
        foreach (var child in table.Children)
        {
            var width = child.Slot?.Width ?? (child.Slot?.HorizontalAlignment == DesignAlignment.Stretch ? share : 80);
            // Header rectangles are at most 22 px tall, matching the header strip Draw paints.
            yield return (child, new Rect(x, bounds.Y + 1, width, Math.Min(22, Math.Max(0, bounds.Height - 2))));
            x += width;
        }
    }

    /// <summary>A shape's geometry parsed from its <see cref="DesignElement.Geometry"/> data; null when there is none
    /// or it cannot be parsed, so the caller falls back to the generic box.</summary>
    public static Geometry? ShapeOf(DesignElement element)
    {
        // Null, empty or blank geometry means no shape.
        if (string.IsNullOrWhiteSpace(element.Geometry)) return null;
        // Only the listed parse exceptions become null; other exceptions propagate to the caller.
        try { return StreamGeometry.Parse(element.Geometry); }
        catch (Exception exception) when (exception is FormatException or InvalidDataException or ArgumentException or IndexOutOfRangeException)
        { return null; }
    }

    // Schematic for chart elements: an optional title plus a pie or plain axes with fixed sample values, in a fixed palette.
    private static void DrawChart(DrawingContext context, DesignElement chart, Rect bounds, Ambient ambient)
    {
        // Neutral grey for the axis lines, at full opacity.
        var axis = new SolidColorBrush(Color.FromRgb(136, 136, 136), 1);
        var palette = new[] { Color.FromRgb(243, 98, 45), Color.FromRgb(251, 167, 27), Color.FromRgb(87, 183, 87) };
        // The plot area is inset 36 px left, 24 px top (below the 20 px title band), 16 px right
        // and 28 px bottom.
        var plot = bounds.Deflate(new Thickness(36, 24, 16, 28));
        // The title is drawn only when it is non-empty, and is centred across the full width.
        if (Get(chart, "title") is DesignText title && title.Value is { Length: > 0 })
            DrawString(context, title.Value, new Rect(bounds.X, bounds.Y + 2, bounds.Width, 20), ambient, ambient.Fore, centerVertically: false, center: true);
        // A plot area under 10 px in either direction shows only the title.
        if (plot.Width < 10 || plot.Height < 10)
            return;
        // Chart types are matched by case-sensitive substring, and "Pie" is checked first.
        if (chart.Type.Contains("Pie", StringComparison.Ordinal))
        {
            // a 3-segment pie, clockwise from the top
            var radius = Math.Min(plot.Width, plot.Height) / 2;
            var centre = plot.Center;
            // With y pointing down, -90 degrees is straight up, so the first wedge starts at
            // twelve o'clock.
            var start = -90.0;
            // The three shares sum to 1, so the wedges close the circle; the largest sweep is 0.45
            // * 360 = 162 degrees.
            foreach (var (shareOfCircle, index) in new[] { (0.45, 0), (0.35, 1), (0.20, 2) })
            {
                var sweep = shareOfCircle * 360;
                var wedge = new StreamGeometry();
                using (var ctx = wedge.Open())
                {
                    ctx.BeginFigure(centre, isFilled: true);
                    ctx.LineTo(At(start));
                    // The large-arc flag is set only for sweeps over 180 degrees, which decides
                    // which of the two possible arcs is drawn.
                    ctx.ArcTo(At(start + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise);
                    ctx.EndFigure(true);
                }
                context.DrawGeometry(new SolidColorBrush(palette[index]), null, wedge);
                start += sweep;
            }
            // Because screen y points down, increasing angles move clockwise, matching the
            // clockwise arc direction.
            Point At(double degrees) => new(centre.X + radius * Math.Cos(degrees * Math.PI / 180),
                                            centre.Y + radius * Math.Sin(degrees * Math.PI / 180));
            return;
        }
        // Axes, then the sample values as bars, dots, a filled area or a line
        context.DrawLine(new Pen(axis), plot.BottomLeft, plot.BottomRight);
        context.DrawLine(new Pen(axis), plot.BottomLeft, plot.TopLeft);
        // Fixed sample heights, each a fraction of the plot height.
        var values = new[] { 0.35, 0.7, 0.5, 0.85 };
        // Each value sits at the centre of its quarter of the width: a 200 px plot gives x offsets
        // 25, 75, 125 and 175; a value of 0.7 sits 70% of the height above the bottom.
        Point Value(int i) => new(plot.X + plot.Width * (i + 0.5) / values.Length, plot.Bottom - plot.Height * values[i]);
        var series = new SolidColorBrush(palette[0]);
        // "Bar" is tested before "Scatter" and "Bubble", so a type containing both names draws
        // bars.
        if (chart.Type.Contains("Bar", StringComparison.Ordinal))
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Each bar is half its slot wide and rises from the bottom axis to its value.
                var width = plot.Width / values.Length * 0.5;
                context.FillRectangle(series, new Rect(Value(i).X - width / 2, Value(i).Y, width, plot.Bottom - Value(i).Y));
            }
            return;
        }
        if (chart.Type.Contains("Scatter", StringComparison.Ordinal) || chart.Type.Contains("Bubble", StringComparison.Ordinal))
        {
            // Scatter and bubble charts draw 5 px dots of equal size at the sample points.
            for (int i = 0; i < values.Length; i++) context.DrawEllipse(series, null, Value(i), 5, 5);
            return;
        }
        // Any other type is drawn as a line, or as a filled area when the type contains "Area".
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            var area = chart.Type.Contains("Area", StringComparison.Ordinal);
            // An area starts on the bottom axis under the first point and is filled; a line starts
            // at the first point and is not.
            ctx.BeginFigure(area ? new Point(Value(0).X, plot.Bottom) : Value(0), isFilled: area);
            for (int i = area ? 0 : 1; i < values.Length; i++) ctx.LineTo(Value(i));
            // The area drops back to the bottom axis under the last point, and the closed figure
            // returns along the axis.
            if (area) ctx.LineTo(new Point(Value(values.Length - 1).X, plot.Bottom));
            ctx.EndFigure(area);
        }
        // The area is filled at half opacity under a 2 px outline; a line gets only the stroke.
        context.DrawGeometry(chart.Type.Contains("Area", StringComparison.Ordinal) ? new SolidColorBrush(palette[0], 0.5) : null,
            new Pen(series, 2), geometry);
    }

    /// <summary>Row framings inside a list-like control: one 18 px row per designed item.</summary>
    public static IEnumerable<(DesignElement Row, Rect Bounds)> ListItems(DesignElement list, Rect bounds)
    {
        // Only ListViewItem children become rows, each 18 px tall, starting 2 px below the top and
        // inset 4 px on each side.
        const double height = 18;
        var y = bounds.Y + 2;
        // Rows keep stacking past the bottom of the control; Draw clips them to its bounds.
        foreach (var item in list.Children.Where(c => c.Kind == DesignControlKind.ListViewItem))
        {
            yield return (item, new Rect(bounds.X + 4, y, Math.Max(0, bounds.Width - 8), height));
            y += height;
        }
    }

    private static void DrawTabs(DrawingContext context, DesignElement tabs, Rect bounds, Ambient ambient)
    {
        // The tab header band is 24 px, or the whole height when the control is shorter.
        var head = Math.Min(24, bounds.Height);
        // The page body is drawn first and reaches 1.5 px into the header band, so the tabs drawn
        // afterwards overlap its top edge.
        context.DrawRectangle(new SolidColorBrush(Window), new Pen(new SolidColorBrush(Border)),
            new Rect(bounds.X + 0.5, bounds.Y + head - 1.5, bounds.Width - 1, bounds.Height - head + 1));
        double x = bounds.X + 2;
        for (int i = 0; i < tabs.Children.Count; i++)
        {
            var header = Layout(Text(tabs.Children[i]), ambient, ambient.Fore);
            // The first tab is full height and white like the page; the others are 2 px lower and
            // grey, which matches IsHiddenPage treating the first tab as the one shown. Tabs are
            // 14 px wider than their text.
            var tab = new Rect(x, bounds.Y + (i == 0 ? 0 : 2), header.Width + 14, head - (i == 0 ? 0 : 2));
            context.DrawRectangle(new SolidColorBrush(i == 0 ? Window : Color.FromRgb(240, 240, 240)),
                new Pen(new SolidColorBrush(Border)), tab);
            // The text sits 7 px in, leaving equal padding on both sides, and is centred
            // vertically in the tab.
            context.DrawText(header, new Point(tab.X + 7, tab.Y + (tab.Height - header.Height) / 2));
            // Advancing by the width minus 1 makes neighbouring tabs share a border line.
            x += tab.Width - 1;
        }
    }
    /// <summary>On the design surface a tab container shows only its first <c>TabItem</c>; the other tab items are
    /// skipped.</summary>
    public static bool IsHiddenPage(DesignElement parent, DesignElement child)
        => parent.Kind == DesignControlKind.TabControl
        && child.Kind == DesignControlKind.TabItem
        && parent.Children.Count > 0
        && parent.Children[0] != child;

    private static void DrawToggle(DrawingContext context, DesignElement element, Rect bounds, Ambient ambient, Color fore, string text)
    {
        // The check box or radio circle is 13 px square.
        const double side = 13;
        // The box is centred within the first 24 px of height, so taller toggles keep it beside
        // the first line.
        var box = new Rect(bounds.X + 1, bounds.Y + (Math.Min(bounds.Height, 24) - side) / 2, side, side);
        // Checked when Checked, IsChecked or selected is true, or CheckState is "Checked"; any
        // other CheckState draws unchecked.
        var checked_ = Get(element, "Checked", "IsChecked", "selected") is DesignBool c && c.Value
                       || (element["CheckState"] as DesignEnum)?.Value == "Checked";
        if (element.Kind == DesignControlKind.RadioButton)
        {
            // A radio button is a ring, blue when checked, with a 3.5 px blue dot inside.
            context.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(checked_ ? Accent : FieldBorder)), box.Center, side / 2, side / 2);
            if (checked_) context.DrawEllipse(new SolidColorBrush(Accent), null, box.Center, 3.5, 3.5);
        }
        else
        {
            // A checked box is filled blue with a white tick; an unchecked one is white with a
            // grey edge.
            context.DrawRectangle(checked_ ? new SolidColorBrush(Accent) : (IBrush)Brushes.White,
                new Pen(new SolidColorBrush(checked_ ? Accent : FieldBorder)), box, 2, 2);
            if (checked_)
            {
                var geometry = new StreamGeometry();
                using (var ctx = geometry.Open())
                {
                    // The tick runs down from the left to a low point, then up to the right, in
                    // coordinates relative to the box.
                    ctx.BeginFigure(new Point(box.X + 3, box.Y + 6.5), isFilled: false);
                    ctx.LineTo(new Point(box.X + 5.5, box.Y + 9));
                    ctx.LineTo(new Point(box.X + 10, box.Y + 4));
                    ctx.EndFigure(false);
                }
                context.DrawGeometry(null, new Pen(Brushes.White, 1.6), geometry);
            }
        }
        // The label starts 19 px in (1 + 13 + 5), and its width is the remaining width to the
        // right edge, the same 19 px that BarItems adds for toggles.
        DrawString(context, text, new Rect(box.Right + 5, bounds.Y, Math.Max(0, bounds.Width - side - 6), Math.Min(bounds.Height, 24)), ambient, fore, centerVertically: true);
    }

    private static void DrawField(DrawingContext context, DesignElement element, Rect bounds)
    {
        // Fields use their BackColor or Background colour, or white.
        var back = Get(element, "BackColor", "Background") is DesignColor fieldBack ? ToColor(fieldBack) : Window;
        context.DrawRectangle(new SolidColorBrush(back), new Pen(new SolidColorBrush(Border)), bounds.Deflate(0.5), 3, 3);
        context.DrawLine(new Pen(new SolidColorBrush(FieldBorder)), new Point(bounds.X + 2, bounds.Bottom - 0.5), new Point(bounds.Right - 2, bounds.Bottom - 0.5));
    }

    private static void DrawChevron(DrawingContext context, Point center, bool down, Color color)
    {
        // The direction flips the chevron: down puts the tip 2 px below the centre and the arms 2
        // px above, in an 8 px wide stroke.
        int direction = down ? 1 : -1;
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(center.X - 4, center.Y - 2 * direction), false);
            ctx.LineTo(new Point(center.X, center.Y + 2 * direction));
            ctx.LineTo(new Point(center.X + 4, center.Y - 2 * direction));
            ctx.EndFigure(false);
        }
        context.DrawGeometry(null, new Pen(new SolidColorBrush(color), 1.2), geometry);
    }

    private static void DrawCaptionButtons(DrawingContext context, Rect title)
    {
        var pen = new Pen(Brushes.Black);
        var y = title.Center.Y;
        // The close cross is centred 23 px from the right; each further button is 46 px to the
        // left, so maximise sits at 69 px and minimise at 115 px.
        double x = title.Right - 23;
        context.DrawLine(pen, new Point(x - 5, y - 5), new Point(x + 5, y + 5));
        context.DrawLine(pen, new Point(x - 5, y + 5), new Point(x + 5, y - 5));
        x -= 46;
        context.DrawRectangle(pen, new Rect(x - 5, y - 5, 10, 10));
        x -= 46;
        context.DrawLine(pen, new Point(x - 5, y), new Point(x + 5, y));
    }

    private static void Fill(DrawingContext context, DesignElement element, Rect bounds, Ambient ambient, bool onlyWhenSet = false)
    {
        // The colour painted is always ambient.Back; the BackColor or Background check only
        // decides whether to paint when onlyWhenSet is true.
        if (!onlyWhenSet || Get(element, "BackColor", "Background") is DesignColor)
            context.FillRectangle(new SolidColorBrush(ambient.Back), bounds);
    }

    private static FormattedText Layout(string text, Ambient ambient, Color color)
    {
        // Family, italic and bold all come from the ambient, so measuring and drawing produce the
        // same glyphs.
        var typeface = new Typeface(new FontFamily(ambient.FontFamily), ambient.Italic ? FontStyle.Italic : FontStyle.Normal,
            ambient.Bold ? FontWeight.Bold : FontWeight.Normal);
        // The font size is ambient.Pixels and the culture is the current UI culture.
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, ambient.Pixels,
            new SolidColorBrush(color));
        // Underline is skipped for empty text.
        if (ambient.Underline && text.Length > 0) formatted.SetTextDecorations(TextDecorations.Underline);
        return formatted;
    }

    private static void DrawString(DrawingContext context, string text, Rect area, Ambient ambient, Color color, bool centerVertically = false, bool center = false)
    {
        // Empty text, or an area with no width or height, draws nothing.
        if (text.Length == 0 || area.Width <= 0 || area.Height <= 0) return;
        var formatted = Layout(text, ambient, color);
        formatted.MaxTextWidth = area.Width;
        // The height limit is at least one laid-out text height, so an area shorter than the text
        // still lays it out and the clip cuts it.
        formatted.MaxTextHeight = Math.Max(area.Height, formatted.Height);
        // Text that overflows the width is trimmed with an ellipsis after the last character that
        // fits.
        formatted.Trimming = TextTrimming.CharacterEllipsis;
        if (center) formatted.TextAlignment = TextAlignment.Center;
        // When centring, the offset never goes negative, so text taller than the area starts at
        // its top.
        var top = centerVertically ? area.Y + Math.Max(0, (area.Height - formatted.Height) / 2) : area.Y;
        // The clip keeps any overflow inside the area.
        using (context.PushClip(area))
            context.DrawText(formatted, new Point(area.X, top));
    }
}
