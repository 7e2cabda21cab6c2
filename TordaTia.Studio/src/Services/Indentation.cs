namespace TordaTia.Studio.Services;

/// <summary>Reads a document's indentation so the editor matches the file.</summary>
static class Indentation
{
    /// <summary>True when the file indents with tabs rather than spaces.</summary>
    public static bool UsesTabs(string text)
    {
        var tabs = 0;
        var spaces = 0;
        foreach (var line in text.AsSpan().EnumerateLines())
        {
            // Only the first character counts. Two leading spaces count as spaces, and a line with
            // a single leading space counts as neither.
            if (line.StartsWith("\t"))
            {
                tabs++;
            }
            else if (line.StartsWith("  "))
            {
                spaces++;
            }
        }

        // A tie gives false, and so does a file with no indented lines.
        return tabs > spaces;
    }

    /// <summary>The file's indent width, or null when none can be told.</summary>
    /// <remarks>Counts how far lines sit apart rather than how deep they are.</remarks>
    public static int? DetectSize(string text)
    {
        // Indexed by the step between consecutive lines. Only 2 to 8 are used.
        var counts = new int[9];
        int? previous = null;

        foreach (var line in text.AsSpan().EnumerateLines())
        {
            var trimmed = line.TrimStart(' ');
            if (trimmed.IsWhiteSpace())
            {
                continue;
            }

            // A tab after the spaces breaks the chain, so no step is measured across it.
            if (trimmed[0] == '\t')
            {
                previous = null;
                continue;
            }

            var width = line.Length - trimmed.Length;
            // Only increases count. Lines at 0, 4, 8 and 4 count step 4 twice, and the dedent is
            // ignored.
            if (previous is { } before && width - before is >= 2 and <= 8)
            {
                counts[width - before]++;
            }

            previous = width;
        }

        int? best = null;
        for (var size = 2; size <= 8; size++)
        {
            // A strict greater-than means the smaller size wins a tie.
            if (counts[size] > 0 && (best is null || counts[size] > counts[best.Value]))
            {
                best = size;
            }
        }

        return best;
    }
}
