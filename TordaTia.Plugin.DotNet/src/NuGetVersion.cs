namespace TordaTia.Plugin.DotNet;

// NuGet version strings compared by their numbers: 1.13.2 against 1.9.0 needs more than string
// order, and a pre-release loses to its own release, which loses to a newer one.
internal static class NuGetVersion
{
    /// <summary>
    /// A dash after '+' is build metadata, so 1.0.0+build-5 is a release.
    /// </summary>
    public static bool IsPrerelease(string version) => version.Split('+')[0].Contains('-');

    // A plain version that starts with a digit (1.0.0) is exact; floating versions (1.*) and ranges aren't.
    public static bool IsExact(string version)
        => version is { Length: > 0 } && char.IsAsciiDigit(version[0]) && !version.Contains('*') && !version.Contains(',');

    /// <summary>
    /// Pre-releases are offered only when asked for or when current is already one. For example,
    /// with 1.0.0 and [1.1.0-beta, 1.0.5], the result is 1.0.5.
    /// </summary>
    public static string? NewerThan(string current, IEnumerable<string> versions, bool prerelease)
        => versions.Where(v => (prerelease || IsPrerelease(current) || !IsPrerelease(v)) && Compare(v, current) > 0)
            .OrderDescending(Comparer).FirstOrDefault();

    public static int Compare(string? a, string? b)
    {
        if (a == b) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        (long[] numbers, string? release) = Split(a);
        (long[] otherNumbers, string? otherRelease) = Split(b);
        for (int i = 0; i < Math.Max(numbers.Length, otherNumbers.Length); i++)
        {
            // A missing part counts as 0, so 1.0 equals 1.0.0.
            var found = i < numbers.Length ? numbers[i] : 0;
            var other = i < otherNumbers.Length ? otherNumbers[i] : 0;
            if (found.CompareTo(other) is var order && order != 0) return order;
        }
        // With equal numbers a release wins, so 1.0.0-rc < 1.0.0.
        if (release is null || otherRelease is null) return release is not null ? -1 : otherRelease is not null ? 1 : 0;

        // alpha < beta < rc, and numbered parts compare as numbers (alpha.9 < alpha.10).
        var parts = release.Split('.');
        var otherParts = otherRelease.Split('.');
        for (int i = 0; i < Math.Min(parts.Length, otherParts.Length); i++)
        {
            // A part compares as a number only when both sides parse as one.
            var order = int.TryParse(parts[i], out var part) && int.TryParse(otherParts[i], out var other)
                ? part.CompareTo(other)
                : string.Compare(parts[i], otherParts[i], StringComparison.OrdinalIgnoreCase);
            if (order != 0) return order;
        }
        // A shorter label with an equal start is older, so alpha < alpha.1.
        return parts.Length.CompareTo(otherParts.Length);
    }

    private static (long[] Numbers, string? Release) Split(string version)
    {
        var core = version.Split('+')[0];
        var dash = core.IndexOf('-');
        // A part that isn't a number counts as 0.
        return ((dash < 0 ? core : core[..dash]).Split('.').Select(p => long.TryParse(p, out var n) ? n : 0).ToArray(),
            dash < 0 ? null : core[(dash + 1)..]);
    }

    public static readonly IComparer<string> Comparer = Comparer<string>.Create(Compare);
}
