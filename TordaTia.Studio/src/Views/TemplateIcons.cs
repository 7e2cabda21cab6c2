/*
 * Builds small vector icons for project templates. Draw chooses a drawing for each
 * ProjectTemplateIcon value on a fixed 32x32 Canvas, can overlay a language badge, and wraps the
 * result in a Viewbox at the requested size. The helpers Rect, Text, Line and Page build the
 * shapes, and Add appends them to the canvas. Because children are added in order, later shapes
 * paint over earlier ones. BadgeColor maps the badge text to a background color.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace TordaTia.Studio.Views;

/// Ícones vetoriais (Canvas 32x32) por tipo de template, desenhados com formas
/// simples do Avalonia (terminal, janela, barras, globo, formulário, banco de dados,
/// documento).
internal static class TemplateIcons
{
    /// Canvas 32x32 com o ícone vetorial do template e, quando informado, um selo
    /// de texto da linguagem no canto inferior direito.
    public static Control Draw(ProjectTemplateIcon icon, string? badge, double size)
    {
        // Every coordinate below is in this 32x32 space; only the Viewbox at the end scales it to
        // the caller's size.
        var canvas = new Canvas { Width = 32, Height = 32 };

        // Any value not matched below, including enum values this switch does not list, falls to
        // the default document drawing.
        switch (icon)
        {
            case ProjectTemplateIcon.Console:
                // terminal escuro com prompt ">_".
                Add(canvas, Rect(2, 5, 28, 22, "#1E1E1E", "#4A4A4A"));
                // The title bar is added after the body, so it paints over the body's top 5 units.
                Add(canvas, Rect(2, 5, 28, 5, "#3A6EA5"));
                Add(canvas, Text(">_", 5, 11, 10, "#E0E0E0", FontWeight.Bold));
                break;
            case ProjectTemplateIcon.AvaloniaWindow:
                // janela genérica com barra azul.
                Add(canvas, Rect(2, 5, 28, 22, "#FFFFFF", "#2B5797"));
                Add(canvas, Rect(2, 5, 28, 5, "#2B5797"));
                Add(canvas, Rect(6, 13, 12, 3, "#C9D7EA"));
                Add(canvas, Rect(19, 20, 8, 4, "#ECE9D8", "#8A8A8A"));
                break;
            case ProjectTemplateIcon.AvaloniaSpreadsheet:
                // três barras coloridas empilhadas.
                Add(canvas, Rect(4, 6, 24, 6, "#E6B422", "#9C7A12"));
                Add(canvas, Rect(6, 13, 22, 6, "#7FAE3E", "#4E7124"));
                Add(canvas, Rect(3, 20, 24, 6, "#4F81BD", "#2F5482"));
                break;
            case ProjectTemplateIcon.AvaloniaChart:
                // globo azul: círculo com meridiano e paralelos.
                var axis = new Ellipse { Width = 24, Height = 24 };
                axis.Fill = Brush("#4C9BE0");
                axis.Stroke = Brush("#1F5F9F");
                axis.StrokeThickness = 1;
                Add(canvas, axis, 4, 4);
                // There is no fill, so the globe shows through. x 11 with width 10 spans 11..21,
                // centred on the same x 16 as the globe.
                var barV = new Ellipse { Width = 10, Height = 24 };
                barV.Stroke = Brushes.White;
                barV.StrokeThickness = 1;
                Add(canvas, barV, 11, 4);
                // Line bakes absolute coordinates into its path data, so these are placed without
                // Add offsets.
                Add(canvas, Line(4, 16, 28, 16));
                Add(canvas, Line(6, 10, 26, 10));
                Add(canvas, Line(6, 22, 26, 22));
                break;
            case ProjectTemplateIcon.AvaloniaForms:
                // página com marca de verificação.
                Add(canvas, Page());
                var check = new Path { Data = Geometry.Parse("M10,17 L14,21 L22,11") };
                check.Stroke = Brush("#2E8B2E");
                check.StrokeThickness = 3;
                check.StrokeLineCap = PenLineCap.Round;
                check.StrokeJoin = PenLineJoin.Round;
                Add(canvas, check);
                break;
            case ProjectTemplateIcon.AvaloniaDatabase:
                // cilindro (corpo + 2 anéis) em azul.
                var body = new Path { Data = Geometry.Parse("M5,7 V25 A11,4 0 0 0 27,25 V7 Z") };
                body.Fill = Brush("#6E9BD1");
                body.Stroke = Brush("#2F5482");
                body.StrokeThickness = 1;
                Add(canvas, body);
                // Two open arcs with the same radii as the bottom, at y 13 and 19, draw the rings;
                // a stroke alone is used, with no fill.
                var seam = new Path { Data = Geometry.Parse("M5,13 A11,4 0 0 0 27,13 M5,19 A11,4 0 0 0 27,19") };
                seam.Stroke = Brush("#2F5482");
                seam.StrokeThickness = 1;
                Add(canvas, seam);
                var top = new Ellipse { Width = 22, Height = 8 };
                top.Fill = Brush("#A9C6EA");
                top.Stroke = Brush("#2F5482");
                top.StrokeThickness = 1;
                // This is added last so it covers the body's flat closing edge: it is placed at
                // (5,3) with height 8, which centres it on y 7, where the body path starts and
                // ends.
                Add(canvas, top, 5, 3);
                break;
            case ProjectTemplateIcon.Avalonia:
                // quadrado violeta com duas barras.
                Add(canvas, Rect(4, 4, 24, 24, "#EDE4F7", "#7E57C2"));
                Add(canvas, Rect(8, 10, 16, 3, "#B79FE0"));
                Add(canvas, Rect(8, 17, 16, 3, "#B79FE0"));
                break;
            default:
                // documento com linhas de texto.
                Add(canvas, Page());
                // The loop runs y = 10, 14, 18, 22, giving four text lines; the last one ends at x
                // 18 instead of 22, so it is shorter.
                for (int y = 10; y <= 22; y += 4)
                {
                    Add(canvas, new Path { Data = Geometry.Parse($"M10,{y} H{(y == 22 ? 18 : 22)}"), Stroke = Brush("#7A7A7A"), StrokeThickness = 1.5 });
                }
                break;
        }

        // A null or empty badge skips the pill entirely.
        if (!string.IsNullOrEmpty(badge))
        {
            // selo com texto curto da linguagem no canto inferior direito.
            var pill = new Border { Background = Brush(BadgeColor(badge)), CornerRadius = new CornerRadius(2), Padding = new Thickness(2, 0), MinWidth = 14 };
            var label = new TextBlock { Text = badge, FontSize = 8, FontWeight = FontWeight.Bold };
            // Only the yellow JavaScript color gets black text, for contrast; every other color
            // gets white.
            label.Foreground = BadgeColor(badge) == "#F0DB4F" ? Brushes.Black : Brushes.White;
            label.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            pill.Child = label;
            Canvas.SetRight(pill, 0);
            Canvas.SetBottom(pill, 0);
            canvas.Children.Add(pill);
        }

        // The Viewbox scales the whole canvas uniformly, badge included; for example, a size of 16
        // halves every shape.
        return new Viewbox { Width = size, Height = size, Child = canvas };
    }

    /// <summary>
    /// The badge is lowercased invariantly, so "C#" and "c#" match the same entry; any unlisted
    /// text gets the gray fallback.
    /// </summary>
    private static string BadgeColor(string badge) => badge.ToLowerInvariant() switch
    {
        "c#" => "#68217A",       // roxo C#
        "vb" => "#00539C",       // azul VB
        "f#" => "#378BBA",       // azul F#
        "py" => "#3572A5",       // azul Python
        "java" => "#B07219",     // laranja Java
        "js" => "#F0DB4F",       // amarelo JavaScript
        "ts" => "#3178C6",       // azul TypeScript
        "sql" => "#E38C00",      // laranja SQL genérico
        "pg" => "#336791",       // azul PostgreSQL
        "ms" => "#CC2927",       // vermelho SQL Server
        "my" => "#00758F",       // azul MySQL
        "ma" => "#C0765A",       // marrom MariaDB
        "ps" => "#012456",       // azul profundo PowerShell
        "ora" => "#C74634",      // vermelho Oracle
        _ => "#5A5A5A",
    };

    /// Folha com dobra no canto (página/documento padrão).
    private static Control Page()
    {
        // The first subpath traces the outline with a diagonal cut from (21,3) to (26,8). The
        // second subpath draws the fold crease down to (21,8) and across to (26,8).
        var page = new Path { Data = Geometry.Parse("M6,3 H21 L26,8 V29 H6 Z M21,3 V8 H26") };
        page.Fill = Brushes.White;
        page.Stroke = Brush("#7A7A7A");
        page.StrokeThickness = 1;
        return page;
    }

    /// <summary>
    /// The position is set here, so callers pass Rect results to Add without x and y. When stroke
    /// is null the rectangle has no outline.
    /// </summary>
    private static Control Rect(double x, double y, double width, double height, string fill, string? stroke = null)
    {
        var rect = new Rectangle { Width = width, Height = height, Fill = Brush(fill) };
        if (stroke != null)
        {
            rect.Stroke = Brush(stroke);
            rect.StrokeThickness = 1;
        }
        Canvas.SetLeft(rect, x);
        Canvas.SetTop(rect, y);
        return rect;
    }

    private static Control Text(string text, double x, double y, double size, string color, FontWeight weight)
    {
        // This uses the editor's font, so the prompt text matches the editor's typeface.
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = Brush(color), FontFamily = EditorDocument.EditorFont };
        Canvas.SetLeft(block, x);
        Canvas.SetTop(block, y);
        return block;
    }

    private static Control Line(double x1, double y1, double x2, double y2)
    {
        var line = new Path { Data = Geometry.Parse($"M{x1},{y1} L{x2},{y2}") };
        line.Stroke = Brushes.White;
        line.StrokeThickness = 1;
        return line;
    }

    /// <summary>
    /// A null x or y leaves any existing Canvas position on the control untouched, such as one set
    /// by Rect.
    /// </summary>
    private static void Add(Canvas canvas, Control control, double? x = null, double? y = null)
    {
        if (x != null) Canvas.SetLeft(control, x.Value);
        if (y != null) Canvas.SetTop(control, y.Value);
        canvas.Children.Add(control);
    }

    /// <summary>
    /// A new SolidColorBrush is created for each call; nothing is cached.
    /// </summary>
    private static IBrush Brush(string color) => new SolidColorBrush(Avalonia.Media.Color.Parse(color));
}
