using Avalonia.Controls;

namespace RiverBirch.Avalonia;

/// Fitting a dialog into the window it's shown over, when that window is narrow. None of this
/// changes a wide window: there `IsNarrow` is false and `ContentWidth` hands back what it was
/// asked
public static class DialogFit
{
    /// Below this a window counts as narrow
    public const double CompactWidth = 720;

    /// Whether the window given is a narrow one
    public static bool IsNarrow(Window owner)
    {
        var width = owner.Bounds.Width;
        // A width of 0 means the owner isn't laid out yet, so an owner that hasn't opened counts
        // as wide.
        return width > 0 && width < CompactWidth;
    }

    /// A content width to ask for, fitted into the window when that window is narrow
    public static double ContentWidth(Window owner, double wanted) =>
        IsNarrow(owner) ? System.Math.Min(wanted, System.Math.Max(220, owner.Bounds.Width - 72)) : wanted;

    /// Caps a dialog to a narrow owner: no minimum size, a maximum width a little under the
    /// owner's, and a dialog that isn't sized to its content takes the owner's size
    public static void Apply(Window dialog, Window owner)
    {
        if (!IsNarrow(owner))
        {
            return;
        }

        var width = owner.Bounds.Width;
        dialog.MinWidth = 0;
        dialog.MinHeight = 0;
        // Never below 260, even if that is wider than the owner: a 200-wide owner gives 260, a
        // 600-wide one 584.
        dialog.MaxWidth = System.Math.Max(260, width - 16);
        if (dialog.SizeToContent == SizeToContent.Manual)
        {
            // Only a dialog with manual sizing is resized; one sized to its content keeps fitting
            // itself under MaxWidth.
            dialog.Width = width;
            dialog.Height = owner.Bounds.Height;
        }
    }
}
