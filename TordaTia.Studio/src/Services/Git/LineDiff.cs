using System.Collections.Generic;
using System.Linq;

namespace TordaTia.Studio.Services.Git;

/// <summary>One line range of a line diff.</summary>
/// <param name="OldStart">First line of the range on the old side (0-based).</param>
/// <param name="OldCount">Number of lines removed there; 0 for a pure insertion.</param>
/// <param name="NewStart">First line of the range on the new side (0-based).</param>
/// <param name="NewCount">Number of lines added there; 0 for a pure deletion.</param>
internal sealed record DiffHunk(int OldStart, int OldCount, int NewStart, int NewCount)
{
    /// <summary>A pure insertion, which removes no lines from the old side.</summary>
    public bool IsInsertion => OldCount == 0;

    /// <summary>A pure deletion, which adds no lines on the new side.</summary>
    public bool IsDeletion => NewCount == 0;
}

/// <summary>Line-wise difference between two texts.</summary>
internal static class LineDiff
{
    /// <summary>
    /// Cap on the edit distance the search explores. A longer difference falls back to one hunk over
    /// the whole differing middle rather than letting the memory the search keeps grow without bound.
    /// </summary>
    private const int MaxEdits = 2000;

    /// <summary>
    /// The lines of <paramref name="text"/>, with line endings normalised to <c>\n</c> and trailing
    /// newlines dropped.
    /// </summary>
    public static IReadOnlyList<string> Lines(string text)
        => text.Length == 0 ? [] : text.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n');

    /// <summary>The hunks turning <paramref name="oldText"/> into <paramref name="newText"/>, in document order.</summary>
    public static IReadOnlyList<DiffHunk> Compute(string oldText, string newText)
        => Compute(Lines(oldText), Lines(newText));

    /// <summary>The hunks turning <paramref name="oldLines"/> into <paramref name="newLines"/>, in document order.</summary>
    public static IReadOnlyList<DiffHunk> Compute(IReadOnlyList<string> oldLines, IReadOnlyList<string> newLines)
    {
        // Each distinct line gets a small integer, so the search compares ints instead of strings;
        // equal text always gets the same id.
        var ids = new Dictionary<string, int>(System.StringComparer.Ordinal);
        int[] a = oldLines.Select(line => Id(line)).ToArray();
        int[] b = newLines.Select(line => Id(line)).ToArray();
        // Lines both files share before the first change and after the last are equal by construction;
        // cutting them away keeps the work proportional to the difference.
        int equalStart = 0;
        while (equalStart < a.Length && equalStart < b.Length && a[equalStart] == b[equalStart])
            equalStart++;
        int equalEnd = 0;
        // The suffix scan stops where the prefix ended, so the two never overlap: old a,a against
        // new a leaves an old middle of a and an empty new middle.
        while (equalEnd < a.Length - equalStart && equalEnd < b.Length - equalStart
            && a[a.Length - 1 - equalEnd] == b[b.Length - 1 - equalEnd])
            equalEnd++;
        int[] oldMiddle = a[equalStart..(a.Length - equalEnd)];
        int[] newMiddle = b[equalStart..(b.Length - equalEnd)];
        if (oldMiddle.Length == 0 && newMiddle.Length == 0)
            return [];
        // With one side empty the change is a pure insertion or deletion and needs no search.
        if (oldMiddle.Length == 0 || newMiddle.Length == 0)
            return [new DiffHunk(equalStart, oldMiddle.Length, equalStart, newMiddle.Length)];
        var edits = Myers(oldMiddle, newMiddle);
        if (edits is null)
            // Too different to walk every edit - mark the whole differing middle as one change.
            return [new DiffHunk(equalStart, oldMiddle.Length, equalStart, newMiddle.Length)];
        var hunks = new List<DiffHunk>();
        // old and new count lines within the middles; equalStart is added back when a hunk is
        // recorded.
        int old = 0, @new = 0, index = 0;
        while (index < edits.Count)
        {
            if (edits[index] == Edit.Equal) { old++; @new++; index++; continue; }
            int oldStart = old;
            int newStart = @new;
            // Adjacent deletes and inserts merge into one hunk: old a,b,c against new a,x,c gives
            // Delete, Insert and so DiffHunk(1, 1, 1, 1).
            while (index < edits.Count && edits[index] != Edit.Equal)
            {
                if (edits[index] == Edit.Delete) old++; else @new++;
                index++;
            }
            hunks.Add(new DiffHunk(equalStart + oldStart, old - oldStart, equalStart + newStart, @new - newStart));
        }
        return hunks;

        int Id(string line)
            => ids.TryGetValue(line, out var id) ? id : ids[line] = ids.Count;
    }

    /// <summary>
    /// Myers's O(ND) forward search, which returns <see langword="null"/> when the edit distance
    /// exceeds <see cref="MaxEdits"/>.
    /// </summary>
    private static List<Edit>? Myers(int[] a, int[] b)
    {
        int n = a.Length, m = b.Length;
        // One spare slot at each end lets the search read diagonals k-1 and k+1 even at d = n + m
        // without leaving the array.
        int max = n + m + 1;
        // The furthest the search has reached on each diagonal, indexed by diagonal k + max because
        // k runs negative.
        var v = new int[2 * max + 1];
        // Each distance's furthest reach as it stood after the previous one finished: retracing the
        // route needs those and nothing else. Each snapshot holds 2·d+1 entries, so the archive is
        // bounded through MaxEdits.
        var history = new List<int[]>();
        int found = -1;
        for (int d = 0; d <= System.Math.Min(n + m, MaxEdits) && found < 0; d++)
        {
            // Taken before round d runs, so history[d] holds the reaches after distance d-1, which
            // is what the walk back at distance d reads.
            var snapshot = new int[2 * d + 1];
            for (int k = -d; k <= d; k++) snapshot[k + d] = v[k + max];
            history.Add(snapshot);
            for (int k = -d; k <= d; k += 2)
            {
                // Down (an insertion) continues from the diagonal above; right (a deletion) continues
                // from the diagonal below.
                int x = (k == -d || (k != d && v[k - 1 + max] < v[k + 1 + max])) ? v[k + 1 + max] : v[k - 1 + max] + 1;
                int y = x - k;
                while (x < n && y < m && a[x] == b[y]) { x++; y++; }
                v[k + max] = x;
                // Both ends reached, so d is the shortest edit distance.
                if (x >= n && y >= m) { found = d; break; }
            }
        }
        // Without the cap the loop always finishes by d = n + m, so null arises only when the cap
        // cut it short.
        if (found < 0)
            return null;
        // Walk back from the end, taking each diagonal run in full and choosing the branch that was
        // taken to reach it - the same condition the search used, evaluated against the recorded row.
        var edits = new List<Edit>(n + m);
        int xx = n, yy = m;
        for (int d = found; d > 0; d--)
        {
            var row = history[d];
            int At(int k) => row[k + d];
            // xx - yy is the diagonal of the current point.
            int k = xx - yy;
            int prev = (k == -d || (k != d && At(k - 1) < At(k + 1))) ? k + 1 : k - 1;
            int px = At(prev), py = px - prev;
            while (xx > px && yy > py) { edits.Add(Edit.Equal); xx--; yy--; }
            // After the run back, xx equals px only when the step came down from the diagonal
            // above.
            edits.Add(xx == px ? Edit.Insert : Edit.Delete);
            xx = px; yy = py;
        }
        // Whatever run is left belongs to distance 0 and starts at the origin.
        while (xx > 0 && yy > 0) { edits.Add(Edit.Equal); xx--; yy--; }
        // Edits were gathered from the end backwards.
        edits.Reverse();
        return edits;
    }

    private enum Edit : byte { Equal, Delete, Insert }
}
