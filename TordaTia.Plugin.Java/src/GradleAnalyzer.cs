using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TordaTia.Plugin.Java;

/// <summary>
/// A dependency declared in a Gradle build file.
/// </summary>
internal sealed record GradleDependency(string Name, string Version, string Configuration)
{
    /// <summary>
    /// True when this is a dependency on another module of the same
    /// build, written <c>project(":name")</c>.
    /// </summary>
    public bool IsProject => Name.StartsWith(':');

    /// <summary>
    /// True when the dependency is only used by tests.
    /// </summary>
    public bool IsTest =>
        Configuration.StartsWith("test", StringComparison.Ordinal) ||
        Configuration.StartsWith("androidTest", StringComparison.Ordinal);
}

/// <summary>
/// A Gradle module, found by the build file that declares it.
/// </summary>
internal sealed record GradleModule(
    string Path,
    string Directory,
    string BuildFile,
    IReadOnlyList<GradleDependency> Dependencies,
    bool IsApplication,
    string? MainClass)
{
    /// <summary>
    /// The name the build itself gives the module — the last segment
    /// of its path, except at the root, whose directory name is the
    /// only name it has.
    /// </summary>
    public string Name =>
        Path == ":" ? System.IO.Path.GetFileName(Directory) : Path[(Path.LastIndexOf(':') + 1)..];

    /// <summary>
    /// Android-specific properties, when this module is an Android
    /// library or application; <c>null</c> for a JVM module.
    /// </summary>
    public AndroidModule? Android { get; init; }

    /// <summary>
    /// True when the application is packaged as a WAR.
    /// </summary>
    public bool IsWar { get; init; }

    /// <summary>
    /// True when the module is a Spring Boot module.
    /// </summary>
    public bool IsSpringBoot { get; init; }

    /// <summary>
    /// The Spring Boot version, or <c>null</c> when it is not known.
    /// </summary>
    public string? SpringBootVersion { get; init; }
}

/// <summary>
/// The Android properties of a module that carries the Android
/// plugin — <c>com.android.application</c> or
/// <c>com.android.library</c>.
///
/// An Android module ships build types (<c>debug</c>, <c>release</c>)
/// and product flavours. Each combination of one build type and one
/// flavour per dimension is a <em>build variant</em>.
/// </summary>
internal sealed record AndroidModule(
    bool IsApp,
    string? Namespace,
    string? ApplicationId,
    int? MinSdk,
    int? TargetSdk,
    int? CompileSdk,
    IReadOnlyList<string> Variants)
{
    /// <summary>
    /// The default variant — debug when the module has it, otherwise
    /// the first variant the build declares, and debug when there are
    /// no variants at all.
    /// </summary>
    public string DefaultVariant =>
        Variants.Contains("debug") ? "debug" : Variants.FirstOrDefault() ?? "debug";

    /// <summary>
    /// "<c>Android app</c> · <c>my.app</c> · API 24–34" — what kind
    /// of module this is, and the facts that describe one.
    /// </summary>
    public string Detail
    {
        get
        {
            var parts = new List<string> { IsApp ? "Android app" : "Android library" };
            // The application id wins over the namespace; with neither, only the kind is shown.
            if ((ApplicationId ?? Namespace) is { } id)
                parts.Add(id);
            // A range shows only when the target differs from the minimum: 24 and 34 give "API
            // 24–34", while 24 and 24 or no target give "API 24". Without a minimum there is no
            // API part, even when a target is known.
            if (MinSdk is { } min)
                parts.Add(TargetSdk is { } target && target != min ? $"API {min}–{target}" : $"API {min}");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Every build variant: one per combination of build type and
    /// flavour, a flavour's name leading the build type's when there
    /// are flavours (<c>freeDebug</c>, <c>standardRelease</c>) and
    /// the bare build type otherwise.
    /// </summary>
    public static List<string> VariantsOf(
        IReadOnlyList<string> buildTypes,
        IReadOnlyList<IReadOnlyList<string>> flavourDimensions)
    {
        // Seeding with one empty prefix starts the product from a single empty combination, so
        // with no flavour dimensions the variants are just the bare build types. No build types
        // means no variants.
        IEnumerable<string> flavours = [""];
        // Empty dimensions are skipped because crossing with one would remove every combination.
        // For example, [free, paid] crossed with [demo, full] gives freeDemo, freeFull, paidDemo
        // and paidFull.
        foreach (var dimension in flavourDimensions.Where(d => d.Count > 0))
            flavours = flavours.SelectMany(prefix =>
                dimension.Select(flavour => prefix.Length == 0 ? flavour : prefix + Capitalize(flavour)));

        // Flavours are outermost, so the list is grouped by flavour, each followed by every build
        // type: freeDemo with debug gives freeDemoDebug.
        return flavours
            .SelectMany(prefix => buildTypes.Select(type =>
                prefix.Length == 0 ? type : prefix + Capitalize(type)))
            .ToList();
    }

    /// <summary>
    /// Only the first character is upper-cased, culture-invariantly, and the rest is kept:
    /// "release" becomes "Release". An empty name is returned unchanged.
    /// </summary>
    public static string Capitalize(string name) =>
        name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];
}
