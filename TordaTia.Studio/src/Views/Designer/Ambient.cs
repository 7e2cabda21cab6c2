using Avalonia.Media;
using TordaTia.Sdk;

namespace TordaTia.Studio.Views.Designer;

/// <summary>
/// The font and colours an element draws with: its own where it sets them, else its container's, as forms
/// inherit them. Font sizes are in pixels; a design's fonts are in points.
/// </summary>
internal sealed record Ambient(string FontFamily, double Pixels, bool Bold, bool Italic, bool Underline, Color Fore, Color Back)
{
    /// <summary>A form's usual look: 9 pt Segoe UI, black on the window colour.</summary>
    public static Ambient Default { get; } = new("Segoe UI", Points(9), false, false, false, Colors.Black, Color.FromRgb(240, 240, 240));

    private static double Points(double points) => points * 96 / 72;

    /// <summary>The default look in a document's font.</summary>
    public static Ambient From(DesignFont? font) => font is null ? Default : Default.With(font);

    private Ambient With(DesignFont font) => this with
    {
        FontFamily = font.Family.Length > 0 ? font.Family : FontFamily,
        Pixels = font.Size > 0 ? Points(font.Size) : Pixels,
        Bold = font.Bold,
        Italic = font.Italic,
        Underline = font.Underline,
    };

    /// <summary>What an element inside this one draws with.</summary>
    public Ambient For(DesignElement element)
    {
        var ambient = this;
        if (element["Font"] is DesignFont font) ambient = ambient.With(font);
        if (element["FontFamily"] is DesignText { Value.Length: > 0 } family) ambient = ambient with { FontFamily = family.Value };
        if (element["FontSize"] is DesignNumber { Value: > 0 } size) ambient = ambient with { Pixels = size.Value };
        if (BuiltInRenderer.Get(element, "ForeColor", "Foreground") is DesignColor fore) ambient = ambient with { Fore = BuiltInRenderer.ToColor(fore) };
        if (BuiltInRenderer.Get(element, "BackColor", "Background") is DesignColor back) ambient = ambient with { Back = BuiltInRenderer.ToColor(back) };
        return ambient;
    }
}
