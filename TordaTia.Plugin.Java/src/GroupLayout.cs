/*
 * Computes each component's design rectangle from a group layout by walking the horizontal and
 * vertical DimensionLayout trees separately. Each walk records a position and size per component
 * id into its axis dictionary, and only ids placed on both axes become rectangles. Sequence groups
 * lay children end to end, while other groups align every child at the group's start and take the
 * widest child as their extent.
 */
namespace TordaTia.Plugin.Java;

using System.Globalization;
using TordaTia.Sdk;

/// <summary>
/// Resolves component rectangles from a form's group layout
/// ("DimensionLayout" with nested "Group" elements of Component /
/// EmptySpace / Group children).
/// </summary>
internal static class GroupLayout
{
    /// <summary>
    /// Per-component (x, y, w, h) for every component the layout positions.
    /// <paramref name="intrinsic"/> supplies a fallback size along an axis
    /// when neither pref nor a fixed range is declared.
    /// </summary>
    public static Dictionary<string, DesignRect> Bounds(
        MarkupElement layout,
        IReadOnlyDictionary<string, (double W, double H)> intrinsic)
    {
        var horizontal = new Dictionary<string, (double Pos, double Size)>(StringComparer.Ordinal);
        var vertical = new Dictionary<string, (double Pos, double Size)>(StringComparer.Ordinal);

        foreach (var dim in layout.Children.Where(c => c.LocalName == "DimensionLayout"))
        {
            // Any dim value other than "0" fills the vertical map, and a later layout for the same
            // axis overwrites entries by id.
            var isHorizontal = dim["dim"] == "0";
            var root = dim.Children.FirstOrDefault(c => c.LocalName == "Group");
            if (root != null)
            {
                // Ids absent from the intrinsic table size to 0 on that axis.
                Walk(root, 0, isHorizontal ? horizontal : vertical,
                    id => intrinsic.TryGetValue(id, out var size)
                        ? isHorizontal ? size.W : size.H
                        : 0);
            }
        }

        // Components positioned on only one axis are dropped from the result.
        return horizontal
            .Where(p => vertical.ContainsKey(p.Key))
            .ToDictionary(p => p.Key, p => new DesignRect(
                p.Value.Pos, vertical[p.Key].Pos, p.Value.Size, vertical[p.Key].Size),
                StringComparer.Ordinal);
    }

    private static double Number(string? text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;

    /// <summary>Places a group's children and returns its extent (sequence sums, parallel is the widest).</summary>
    private static double Walk(
        MarkupElement group,
        double start,
        Dictionary<string, (double Pos, double Size)> placed,
        Func<string, double> intrinsic)
    {
        // Any group type other than "102" is handled as parallel.
        var sequence = group["type"] == "102";
        var cursor = start;
        var longest = 0.0;

        foreach (var child in group.Children)
        {
            var size = child.LocalName switch
            {
                "EmptySpace" => Gap(child),
                "Component" => Size(child, intrinsic),
                "Group" => Walk(child, sequence ? cursor : start, placed, intrinsic),
                _ => 0.0,
            };

            if (child.LocalName == "Component" && child["id"] is { } id)
            {
                // Example: a sequence starting at 0 with a gap of pref 10, then a component of
                // pref 50, places the component at 10 with size 50 and leaves the cursor at 60.
                placed[id] = (sequence ? cursor : start, size);
            }

            if (sequence)
            {
                cursor += size;
            }
            else
            {
                longest = Math.Max(longest, size);
            }
        }

        return sequence ? cursor - start : longest;
    }

    private static double Gap(MarkupElement space)
    {
        // A negative or unparsable pref counts as absent, and with no usable min the gap defaults
        // to 6.
        var pref = Number(space["pref"], -1);
        if (pref >= 0) return pref;
        var min = Number(space["min"], -1);
        return min >= 0 ? min : 6;
    }

    private static double Size(MarkupElement component, Func<string, double> intrinsic)
    {
        var pref = Number(component["pref"], -1);
        if (pref >= 0) return pref;
        var min = Number(component["min"], -1);
        // The min is used only when it is positive and equals max, which makes the size fixed;
        // otherwise the intrinsic fallback applies.
        if (min > 0 && Number(component["max"], -1) == min) return min;
        return intrinsic(component["id"] ?? "");
    }
}
