using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Which SDK a plugin needs and was built against, and the order of plugin versions.
/// </summary>
public static class PluginVersion
{
    /// <summary>
    /// Why a plugin that asks for <paramref name="minSdk"/> can't run on <paramref name="sdk"/>; null when it can.
    /// A manifest that names no SDK asks for none.
    /// </summary>
    public static string? Incompatibility(string? minSdk, Version sdk)
    {
        if (string.IsNullOrWhiteSpace(minSdk)) return null;
        if (!Version.TryParse(minSdk.Trim(), out var needed))
            return $"Its minimum SDK version '{minSdk}' isn't a version.";
        return Full(needed) > Full(sdk)
            ? $"It needs SDK {minSdk.Trim()} or later; this app has SDK {sdk}."
            : null;
    }

    /// <summary>
    /// Why a plugin compiled against <paramref name="builtAgainst"/> can't run on <paramref name="sdk"/>: it was
    /// built against a newer SDK, whose members this one may lack. Null when it can, or when that isn't known.
    /// </summary>
    public static string? BuildIncompatibility(Version? builtAgainst, Version sdk) =>
        builtAgainst is not null && Full(builtAgainst) > Full(sdk)
            ? $"It was built against SDK {builtAgainst}, newer than this app's SDK {sdk}."
            : null;

    /// <summary>
    /// The version of TordaTia.Sdk that an assembly references, read from its metadata without loading it; null
    /// when it references none.
    /// </summary>
    public static Version? BuiltAgainst(Stream dll)
    {
        using var pe = new PEReader(dll, PEStreamOptions.LeaveOpen);
        var metadata = pe.GetMetadataReader();
        foreach (var handle in metadata.AssemblyReferences)
        {
            var reference = metadata.GetAssemblyReference(handle);
            if (metadata.StringComparer.Equals(reference.Name, "TordaTia.Sdk"))
                return reference.Version;
        }
        return null;
    }

    /// <summary>
    /// Orders version strings: numerically by their parts, a pre-release ("1.2.0-beta") before its release, and
    /// a missing or unreadable version before any readable one.
    /// </summary>
    public static int Compare(string? a, string? b)
    {
        var (numberA, preA) = Split(a);
        var (numberB, preB) = Split(b);
        if (numberA is null || numberB is null)
            return (numberA is null ? 0 : 1) - (numberB is null ? 0 : 1);
        var byNumber = Full(numberA).CompareTo(Full(numberB));
        if (byNumber != 0) return byNumber;
        if (preA is null || preB is null) return (preA is null ? 1 : 0) - (preB is null ? 1 : 0);
        return string.Compare(preA, preB, StringComparison.OrdinalIgnoreCase);
    }

    static (Version? Number, string? PreRelease) Split(string? version)
    {
        if (version is null) return (null, null);
        var text = version.Trim().TrimStart('v', 'V');
        var build = text.IndexOf('+');
        if (build >= 0) text = text[..build];
        var dash = text.IndexOf('-');
        var number = dash >= 0 ? text[..dash] : text;
        if (!number.Contains('.')) number += ".0";
        return Version.TryParse(number, out var parsed) ? (parsed, dash >= 0 ? text[(dash + 1)..] : null) : (null, null);
    }

    /// <summary>
    /// Missing parts count as zero, so 1.0 and 1.0.0.0 are the same version.
    /// </summary>
    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}
