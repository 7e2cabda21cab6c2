using System.IO.Compression;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// An optional Java ME API a MIDlet suite may use beyond its configuration and profile.
/// </summary>
/// <param name="Name">What the .jad's Ixsavia-Device-APIs attribute calls it.</param>
/// <param name="OnMicroEmulator">Whether MicroEmulator runs it; FreeJ2ME-Plus runs them all.</param>
/// <param name="Jar">The MicroEmulator jar it compiles against (a file of the toolkit's install), when it has one.</param>
/// <param name="Packages">Otherwise, its packages, compiled against out of FreeJ2ME-Plus's jar.</param>
internal sealed record JavaMeApi(string Name, bool OnMicroEmulator, string? Jar, IReadOnlyList<string>? Packages);

/// <summary>The optional APIs TordaTia Studio knows, and the .jad attribute that lists a suite's.</summary>
internal static class JavaMeApis
{
    private const string Maven = "https://repo1.maven.org/maven2/org/microemu";
    private const string Version = "2.0.4";

    /// <summary>
    /// MicroEmulator's optional API jars, which MIDlets compile against and MicroEmulator runs
    /// them with.
    /// </summary>
    // The checksums of these jars couldn't be looked up where this was written, so they're left
    // empty: their download is refused as a checksum mismatch until they are pinned.
    public static readonly IReadOnlyList<PinnedFile> MicroEmuJars =
    [
        new PinnedFile(new Uri($"{Maven}/microemu-jsr-75/{Version}/microemu-jsr-75-{Version}.jar"), "", "microemu-jsr-75.jar"),
        new PinnedFile(new Uri($"{Maven}/microemu-jsr-120/{Version}/microemu-jsr-120-{Version}.jar"), "", "microemu-jsr-120.jar"),
        new PinnedFile(new Uri($"{Maven}/microemu-jsr-135/{Version}/microemu-jsr-135-{Version}.jar"), "", "microemu-jsr-135.jar"),
        new PinnedFile(new Uri($"{Maven}/microemu-nokiaui/{Version}/microemu-nokiaui-{Version}.jar"), "", "microemu-nokiaui.jar"),
    ];

    /// <summary>Every optional API, in the order they're listed.</summary>
    public static readonly IReadOnlyList<JavaMeApi> All =
    [
        new("JSR-75", true, "microemu-jsr-75.jar", null),
        new("JSR-120", true, "microemu-jsr-120.jar", null),
        new("JSR-135", true, "microemu-jsr-135.jar", null),
        new("Nokia UI", true, "microemu-nokiaui.jar", null),
        new("JSR-184", false, null, ["javax.microedition.m3g"]),
    ];

    /// <summary>
    /// The APIs a comma-separated list names, each once, in the list's order; names are matched
    /// ignoring case, and the ones that aren't known come back in <paramref name="unknown"/>.
    /// </summary>
    public static IReadOnlyList<JavaMeApi> Parse(string? text, out IReadOnlyList<string> unknown)
    {
        var apis = new List<JavaMeApi>();
        var notKnown = new List<string>();
        foreach (var name in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (All.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) is { } api)
            {
                if (!apis.Contains(api)) apis.Add(api);
            }
            else
            {
                notKnown.Add(name);
            }
        }
        unknown = notKnown;
        return apis;
    }

    /// <summary>The APIs as the attribute lists them: "JSR-75, JSR-184".</summary>
    public static string Format(IEnumerable<JavaMeApi> apis) => string.Join(", ", apis.Select(a => a.Name));
}

/// <summary>
/// Compile jars for the optional APIs only FreeJ2ME-Plus has: each API's packages, copied out of
/// FreeJ2ME-Plus's own jar (installed with it) into a jar of their own.
/// </summary>
internal sealed class FreeJ2meApis(FreeJ2meProvider freeJ2me, string folder)
{
    /// <summary>The API's compile jar (there or not yet); null for an API that has a MicroEmulator jar instead.</summary>
    public string? PathOf(JavaMeApi api) =>
        api.Packages is null ? null : Path.Combine(folder, string.Concat(api.Name.Where(char.IsLetterOrDigit)).ToLowerInvariant() + ".jar");

    /// <summary>True once every one of the APIs that needs a compile jar has one, installing FreeJ2ME-Plus first when it isn't.</summary>
    public async Task<bool> EnsureAsync(IEnumerable<JavaMeApi> apis, IOutputPane output)
    {
        var missing = apis.Where(a => PathOf(a) is { } jar && !File.Exists(jar)).ToList();
        if (missing.Count == 0)
        {
            return true;
        }
        if (!await freeJ2me.EnsureInstalledAsync(output) || freeJ2me.Jar is not { } source)
        {
            output.WriteLine($"{JavaMeApis.Format(missing)} compile against FreeJ2ME-Plus's classes, which aren't installed.");
            return false;
        }
        try
        {
            Directory.CreateDirectory(folder);
            using var from = ZipFile.OpenRead(source);
            foreach (var api in missing)
            {
                var target = PathOf(api)!;
                var prefixes = api.Packages!.Select(p => p.Replace('.', '/') + "/").ToList();
                // Written under a temporary name and moved into place once complete; a partial file
                // left by an earlier run that stopped midway is replaced.
                File.Delete(target + ".partial");
                using (var to = ZipFile.Open(target + ".partial", ZipArchiveMode.Create))
                {
                    foreach (var entry in from.Entries.Where(e => e.Name.Length > 0 && prefixes.Any(p => e.FullName.StartsWith(p, StringComparison.Ordinal))))
                    {
                        using var input = entry.Open();
                        using var copy = to.CreateEntry(entry.FullName).Open();
                        input.CopyTo(copy);
                    }
                }
                File.Move(target + ".partial", target, overwrite: true);
                output.WriteLine($"Made {Path.GetFileName(target)} ({api.Name}) from FreeJ2ME-Plus's classes.");
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            output.WriteLine($"The compile jars for {JavaMeApis.Format(missing)} couldn't be made: {ex.Message}");
            return false;
        }
    }
}
