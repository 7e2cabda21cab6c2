using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace TordaTia.Studio.Views;

internal static partial class MenuIcons
{
    /// <summary>
    /// The named glyph from the table, drawn in a 16px slot; a name the table doesn't have is taken as raw
    /// path data, and null comes back when it is neither. <paramref name="ink"/> paints every layer in one
    /// brush (a status bar's white); without it the foreground layers follow the text colour around them.
    /// </summary>
    public static Control? Create(string? icon, IBrush? ink = null)
    {
        // No name is no icon, as in the shared model.
        if (icon is null)
            return null;
        if (!Icons.TryGetValue(icon, out var layers))
        {
            // Only text that parses as path geometry is drawn; any other unknown name has no icon.
            try { Geometry.Parse(icon); }
            catch (Exception) { return null; }
            layers = [new Layer(icon, Ink.Foreground)];
        }
        var canvas = new Canvas { Width = Size, Height = Size };
        foreach (var layer in layers)
        {
            var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(layer.Data) };
            var brush = ink ?? BrushFor(layer.Ink);
            if (layer.Stroke > 0)
            {
                path.StrokeThickness = layer.Stroke;
                path.StrokeLineCap = layer.Round ? PenLineCap.Round : PenLineCap.Flat;
                path.StrokeJoin = PenLineJoin.Round;
                if (brush is null) path.Bind(Shape.StrokeProperty, path.GetObservable(TextElement.ForegroundProperty));
                else path.Stroke = brush;
            }
            else if (brush is null) path.Bind(Shape.FillProperty, path.GetObservable(TextElement.ForegroundProperty));
            else path.Fill = brush;
            canvas.Children.Add(path);
        }
        return canvas;
    }

    /// <summary>The colour of a coloured layer; null for the foreground, which follows the text.</summary>
    private static IBrush? BrushFor(Ink ink) => ink switch
    {
        Ink.Blue => new SolidColorBrush(Color.FromRgb(0x1E, 0x88, 0xE5)),
        Ink.Green => new SolidColorBrush(Color.FromRgb(0x38, 0x8E, 0x3C)),
        Ink.Red => new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35)),
        Ink.Yellow => new SolidColorBrush(Color.FromRgb(0xF9, 0xA8, 0x25)),
        Ink.Purple => new SolidColorBrush(Color.FromRgb(0x8E, 0x24, 0xAA)),
        _ => null,
    };
}
