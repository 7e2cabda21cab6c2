using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The Java runtimes on this computer: the ones in the usual install folders, the folders
/// Options › Java › Other JDK folders names, and JAVA_HOME. Each is read from the
/// <c>release</c> file every JDK carries.
/// </summary>
internal static class JavaRuntimes
{
    /// <summary>One runtime: its name as the Java language server knows it ("JavaSE-17", "JavaSE-1.8"), its folder and its JAVA_VERSION.</summary>
    internal sealed record Runtime(string Name, string Path, string Version);

    private static readonly string Executable = OperatingSystem.IsWindows() ? "java.exe" : "java";

    /// <summary>
    /// The runtimes found, one per folder: the detected ones oldest first (when
    /// <paramref name="detect"/>), then <paramref name="folders"/>, then JAVA_HOME, so the last
    /// is the one the user named most directly.
    /// </summary>
    public static IReadOnlyList<Runtime> Find(bool detect, IEnumerable<string> folders)
    {
        var found = new List<Runtime>();
        var seen = new HashSet<string>(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        void Add(string home)
        {
            // A symbolic link (java-1.17.0-openjdk-amd64 → java-17-openjdk-amd64) counts once.
            if (Read(home) is { } runtime && seen.Add(Real(runtime.Path)))
            {
                found.Add(runtime);
            }
        }

        if (detect)
        {
            foreach (var home in InstallRoots().SelectMany(Homes).Select(h => Read(h)).OfType<Runtime>()
                         .OrderBy(r => Major(r.Version)).Select(r => r.Path).ToList())
            {
                Add(home);
            }
        }
        foreach (var folder in folders)
        {
            Add(folder);
        }
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } javaHome)
        {
            // JAVA_HOME goes last even when it was detected already.
            if (Read(javaHome) is { } runtime)
            {
                found.RemoveAll(r => Real(r.Path) == Real(runtime.Path));
                seen.Remove(Real(runtime.Path));
            }
            Add(javaHome);
        }
        return found;
    }

    /// <summary>The runtime in <paramref name="home"/>: null when the folder has no <c>release</c> with a JAVA_VERSION, or no bin/java.</summary>
    public static Runtime? Read(string home)
    {
        try
        {
            var full = System.IO.Path.GetFullPath(home);
            var release = System.IO.Path.Combine(full, "release");
            if (!File.Exists(release) || !File.Exists(System.IO.Path.Combine(full, "bin", Executable)))
            {
                return null;
            }
            // JAVA_VERSION="17.0.15" gives 17.0.15.
            var version = File.ReadLines(release)
                .FirstOrDefault(l => l.StartsWith("JAVA_VERSION=", StringComparison.Ordinal))?["JAVA_VERSION=".Length..].Trim().Trim('"');
            if (version is not { Length: > 0 })
            {
                return null;
            }
            var major = Major(version);
            return new Runtime(major <= 8 ? "JavaSE-1." + major : "JavaSE-" + major, full.TrimEnd(System.IO.Path.DirectorySeparatorChar), version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>The major version: "17.0.15" gives 17, the old form "1.8.0_392" gives 8, and what can't be read gives 0.</summary>
    public static int Major(string version)
    {
        var parts = version.Split('.', '_', '-', '+');
        if (!int.TryParse(parts[0], out var first))
        {
            return 0;
        }
        return first == 1 && parts.Length > 1 && int.TryParse(parts[1], out var second) ? second : first;
    }

    /// <summary>Where JDKs are installed, on each system.</summary>
    private static IEnumerable<string> InstallRoots()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows())
        {
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return [Path(programs, "Java"), Path(programs, "Eclipse Adoptium"), Path(programs, "Microsoft"),
                Path(programs, "Zulu"), Path(home, ".jdks")];
        }
        if (OperatingSystem.IsMacOS())
        {
            return ["/Library/Java/JavaVirtualMachines", Path(home, "Library", "Java", "JavaVirtualMachines"),
                Path(home, ".sdkman", "candidates", "java"), Path(home, ".jdks")];
        }
        return ["/usr/lib/jvm", "/usr/java", "/opt/java", Path(home, ".sdkman", "candidates", "java"), Path(home, ".jdks")];
    }

    /// <summary>The folders under a root that may be a JDK: each one, and a macOS bundle's Contents/Home.</summary>
    private static IEnumerable<string> Homes(string root)
    {
        try
        {
            return Directory.Exists(root)
                ? Directory.EnumerateDirectories(root).SelectMany(d => new[] { d, Path(d, "Contents", "Home") }).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string Real(string folder)
    {
        try
        {
            return new DirectoryInfo(folder).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? folder;
        }
        catch (IOException)
        {
            return folder;
        }
    }

    private static string Path(params string[] parts) => System.IO.Path.Combine(parts);
}

/// <summary>The Java the Java ME tools and emulators run on: any Java 8 or newer runs them.</summary>
internal static class EmulatorJava
{
    private static readonly string Executable = OperatingSystem.IsWindows() ? "java.exe" : "java";

    /// <summary>Options › Java › Java for Java ME emulators, then JAVA_HOME, then java on the PATH, then the newest runtime found; null when there's none.</summary>
    public static string? Find(IPluginSettings settings)
    {
        // A configured path is taken as given, as Maven's is.
        if (settings.GetString("javaMeJavaPath").Trim() is { Length: > 0 } configured)
        {
            return configured;
        }
        if (Environment.GetEnvironmentVariable("JAVA_HOME") is { Length: > 0 } home
            && Path.Combine(home, "bin", Executable) is var fromHome && File.Exists(fromHome))
        {
            return fromHome;
        }
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(folder.Trim('"'), Executable);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        var others = settings.GetString("runtimes").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return JavaRuntimes.Find(settings.GetBool("detectRuntimes"), others)
            .Where(r => JavaRuntimes.Major(r.Version) >= 8)
            .OrderByDescending(r => JavaRuntimes.Major(r.Version))
            .Select(r => Path.Combine(r.Path, "bin", Executable))
            .FirstOrDefault(File.Exists);
    }
}
