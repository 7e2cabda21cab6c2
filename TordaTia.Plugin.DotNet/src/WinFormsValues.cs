namespace TordaTia.Plugin.DotNet;

using TordaTia.Sdk;

/// <summary>Typed-value mapping for WinForms constructors: System.Drawing structs, fonts and colors.</summary>
internal static class WinFormsValues
{
    /// <summary>System.Drawing.Point/Size/Padding constructors map to typed values.</summary>
    public static DesignValue? Structure(string type, IReadOnlyList<double> numbers) => type switch
    {
        "Point" when numbers.Count == 2 => new DesignPoint(numbers[0], numbers[1]),
        "Size" when numbers.Count == 2 => new DesignSize(numbers[0], numbers[1]),
        "Padding" when numbers.Count == 1 => new DesignSpacing(numbers[0], numbers[0], numbers[0], numbers[0]),
        "Padding" when numbers.Count == 4 => new DesignSpacing(numbers[0], numbers[1], numbers[2], numbers[3]),
        _ => null,
    };

    /// <summary>new System.Drawing.Font(family, emSize[, style]) -> font descriptor; the style member is a static string.</summary>
    public static DesignFont Font(string family, double points, string style)
        => new(family, points, style.Contains("Bold", StringComparison.Ordinal), style.Contains("Italic", StringComparison.Ordinal), style.Contains("Underline", StringComparison.Ordinal));

    /// <summary>Color.FromArgb(a, r, g, b) -> argb color.</summary>
    public static DesignColor Argb(IReadOnlyList<double> argb)
    {
        // Three numbers mean an opaque color, so alpha defaults to 255; for example (10, 20, 30)
        // becomes A=255, R=10, G=20, B=30.
        var (a, r, g, b) = argb.Count == 4 ? (argb[0], argb[1], argb[2], argb[3]) : (255.0, argb[0], argb[1], argb[2]);
        // The casts drop any fraction, so 127.9 becomes 127. Each component is expected to be in
        // 0..255.
        return new DesignColor((byte)a, (byte)r, (byte)g, (byte)b);
    }

    /// <summary>Color.FromName("Red") -> named color (named colors are stored as their ARGB and recognized by name).</summary>
    public static DesignColor NamedColor(string name)
    {
        // An unrecognized name yields a color whose A, R, G and B are all zero, not an exception.
        var c = System.Drawing.Color.FromName(name);
        // The name is kept alongside the ARGB so the color can later be matched by name.
        return new DesignColor(c.A, c.R, c.G, c.B, name);
    }
}
