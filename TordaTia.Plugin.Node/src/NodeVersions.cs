using System.Diagnostics;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>Node installations found on this machine and the one a project uses.</summary>
internal sealed class NodeVersions(IPluginSettings settings, IWorkspace workspace)
{
    /// <summary>
    /// The same string is both the workspace key holding the user's pick and the command used when
    /// Options are empty, which PATH then resolves.
    /// </summary>
    private const string ChosenKey = "node";

    /// <summary>What the user typed in Options, or <c>node</c>.</summary>
    public string Configured => settings.GetString("nodePath").Trim() is { Length: > 0 } t ? t : ChosenKey;

    /// <summary>The installation the user picked for this workspace, if it still exists.</summary>
    public string? Chosen
    {
        get
        {
            // A pick whose file has since been deleted reads as no pick, so selection falls
            // through to the version file and Options.
            string? p = settings.GetWorkspaceValue(ChosenKey);
            return p is not null && File.Exists(p) ? p : null;
        }
    }

    /// <summary>Record the user's pick for this workspace.</summary>
    public void Choose(string path) => settings.SetWorkspaceValue(ChosenKey, path);

    /// <summary>What a version file and <c>engines.node</c> in the workspace ask for.</summary>
    public (string? File, string? Engine) Wanted()
    {
        string? root = workspace.RootPath;
        // With no workspace open, neither a version file nor an engine range applies.
        if (root is null) return (null, null);
        string? engine = null;
        try
        {
            var manifest = Path.Combine(root, "package.json");
            // A package.json that cannot be read or parsed leaves the engine range unset rather
            // than stopping the lookup. The version file is still read below.
            if (File.Exists(manifest)) engine = NodePackage.Read(manifest).Engine;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { }
        return (ReadVersionFile(root), engine);
    }

    /// <summary>The installation a project should run on, the user's pick decisive.</summary>
    public NodeInstall? Current => Select(Chosen, Wanted(), Installed(), settings.GetString("nodePath").Trim());

    /// <summary>The executable to build with, falling back to what Options say.</summary>
    public string Command => Current?.Path ?? Configured;

    /// <summary>What <see cref="Current"/> says, separated from the reading so a test can say it.</summary>
    internal static NodeInstall? Select(
        string? chosen, (string? File, string? Engine) wanted, IReadOnlyList<NodeInstall> installed, string configured)
    {
        // Precedence runs from the user's pick, to a version file, to an Options path, to
        // engines.node, and last to the node on PATH. A pick that is not among the found
        // installations is still returned, with version "?".
        if (chosen is not null)
            return installed.FirstOrDefault(i => SamePath(i.Path, chosen)) ?? new(chosen, "?", "chosen");
        // Newest first, so a range gets the highest installation it allows. With 18.19.0 and
        // 20.11.1 installed, "18" picks 18.19.0 and ">=18" picks 20.11.1.
        var runnable = installed.OrderByDescending(i => SemverRange.Parse(i.Version)).ToList();
        if (wanted.File is { } file)
            if (runnable.FirstOrDefault(i => SemverRange.Satisfies(i.Version, file)) is { } match) return match;
        // Current passes the trimmed Options text, not Configured, so the `node` default does not
        // count as a choice. Only an empty setting lets engines.node and PATH decide.
        if (configured.Length > 0)
            return installed.FirstOrDefault(i => SamePath(i.Path, configured)) ?? new(configured, "?", "Options");
        // Matches both a plain "PATH" entry and a manager's entry that PATH also reaches, such as
        // "nvm, PATH".
        var onPath = installed.FirstOrDefault(i => i.Source.EndsWith("PATH", StringComparison.Ordinal));
        // engines.node overrides the PATH node only when there is none or it does not fit. A
        // fitting PATH node is kept even if newer ones are installed. When nothing fits, the PATH
        // node, or null, comes back.
        if (wanted.Engine is { } engine && (onPath is null || !SemverRange.Satisfies(onPath.Version, engine)))
            if (runnable.FirstOrDefault(i => SemverRange.Satisfies(i.Version, engine)) is { } fit) return fit;
        return onPath;
    }

    /// <summary>
    /// Normalises relative and dotted forms but follows no links, and ignores case on every
    /// platform.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    internal static string? ReadVersionFile(string folder)
    {
        // .nvmrc wins over .node-version when both give a version. A file holding only blanks and
        // # comments gives way to the next.
        foreach (var name in new[] { ".nvmrc", ".node-version" })
        {
            var file = Path.Combine(folder, name);
            try
            {
                // The first line with text left after cutting at # is the version, so "  20.11 #
                // lts" reads as "20.11".
                if (File.Exists(file))
                    if (File.ReadLines(file).Select(l => l.Split('#')[0].Trim()).FirstOrDefault(l => l.Length > 0) is { } v)
                        return v;
            }
            // Finding a version must never keep the pipeline from starting — fall through to the default.
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>
    /// Shared by every instance and workspace in the process, so the disk and PATH are scanned once
    /// until a refresh is asked for.
    /// </summary>
    private static List<NodeInstall>? _installed;

    /// <summary>Every Node found here.</summary>
    public static List<NodeInstall> Installed(bool refresh = false)
    {
        if (!refresh && _installed is not null) return _installed;
        return _installed = FindInstalled();
    }

    private static List<NodeInstall> FindInstalled()
    {
        var found = new List<NodeInstall>();
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var exe = OperatingSystem.IsWindows() ? "node.exe" : "node";

        // One installation can be reachable by more than one door — nvm, say, put on PATH
        // through $HOME/.nvm/current — so a manager's is not added when the same file is one already found.
        void Managed(string? folder, string source, Func<string, string> executable)
        {
            if (folder is null || !Directory.Exists(folder)) return;
            foreach (var dir in SafeDirectories(folder))
            {
                // Folder names are versions, "v20.11.1" or "20.11.1". A name that does not start
                // with a number, like "current", parses as 0.0.0 and is skipped below.
                var version = Path.GetFileName(dir).TrimStart('v');
                var path = executable(dir);
                if (!File.Exists(path) || SemverRange.Parse(version).Major <= 0) continue;
                if (found.Any(f => SamePath(f.Path, path))) continue;
                found.Add(new(path, version, source));
            }
        }

        // nvm-windows keeps each installation in a folder under $NVM_HOME;
        // nvm, fnm and Volta put every version under a folder that says which one is which.
        Managed(Environment.GetEnvironmentVariable("NVM_HOME"), "nvm", d => Path.Combine(d, exe));
        Managed(Path.Combine(Environment.GetEnvironmentVariable("NVM_DIR") ?? Path.Combine(home, ".nvm"), "versions", "node"),
            "nvm", d => Path.Combine(d, "bin", exe));
        var fnm = Environment.GetEnvironmentVariable("FNM_DIR")
            ?? (OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fnm")
            : OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Application Support", "fnm")
            : Path.Combine(home, ".local", "share", "fnm"));
        Managed(Path.Combine(fnm, "node-versions"), "fnm",
            d => OperatingSystem.IsWindows() ? Path.Combine(d, "installation", exe) : Path.Combine(d, "installation", "bin", exe));
        // Volta's `node` shim hands the build to whatever the project asked for at that moment —
        // which is exactly what is being chosen — so the images it keeps are read instead.
        var volta = Environment.GetEnvironmentVariable("VOLTA_HOME")
            ?? (OperatingSystem.IsWindows() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Volta")
            : Path.Combine(home, ".volta"));
        Managed(Path.Combine(volta, "tools", "image", "node"), "Volta",
            d => OperatingSystem.IsWindows() ? Path.Combine(d, exe) : Path.Combine(d, "bin", exe));

        // Whatever else is on PATH — fnm's multishells, a system install, a Homebrew one.
        if (FindOnPath(exe) is { } onPath && VersionOf(onPath) is { } pathVersion)
        {
            // A PATH node that cannot be run or does not answer with a v-prefixed version is left
            // out entirely. Links are resolved on both sides, so an installation seen through a
            // link is merged rather than listed twice.
            var real = RealPath(onPath);
            var same = found.FindIndex(f => SamePath(RealPath(f.Path), real));
            // The merged entry keeps the version from the manager's folder name, takes the PATH
            // location and moves to the front.
            if (same >= 0)
            {
                var existing = found[same];
                found.RemoveAt(same);
                found.Insert(0, existing with { Path = onPath, Source = $"{existing.Source}, PATH" });
            }
            else found.Insert(0, new(onPath, pathVersion, "PATH"));
        }
        return found;
    }

    private static string RealPath(string path)
    {
        try
        {
            // ResolveLinkTarget(true) follows a chain of links to its end and returns null when
            // the file is not a link.
            if (new FileInfo(path).ResolveLinkTarget(true) is { } file) return file.FullName;
            // node's own executable lives elsewhere; the folder `current` points at has to do.
            if (Path.GetDirectoryName(path) is { } folder
                && new DirectoryInfo(folder).ResolveLinkTarget(true) is { } dir)
                return Path.Combine(dir.FullName, Path.GetFileName(path));
            // Neither the file nor its folder is a link, so the path stands as given.
            return path;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return path; }
    }

    internal static string? VersionOf(string node)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(node, "--version")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            })!;
            // Output is read to its end before waiting, so a full pipe cannot block the child.
            // "v20.11.1" becomes "20.11.1", and anything else null.
            var output = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(5000);
            return output.StartsWith('v') ? output[1..] : null;
        }
        catch (Exception x) when (x is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { return null; }
    }

    private static string? FindOnPath(string file)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The first PATH entry holding the file wins. Empty entries are skipped and surrounding
        // quotes trimmed.
        return path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => Path.Combine(d.Trim('"'), file))
            .FirstOrDefault(File.Exists);
    }

    private static IEnumerable<string> SafeDirectories(string folder)
    {
        // A folder that cannot be listed contributes no installations.
        try { return Directory.GetDirectories(folder); }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return []; }
    }
}

/// <summary>
/// What `engines.node` and a `.nvmrc` allow by, reduced to the two operations that are used: a
/// version has to parse, and has to satisfy a range.
/// </summary>
internal static class SemverRange
{
    /// <summary>A version with its missing components read as zero: `20` is `20.0.0`.</summary>
    public static Version Parse(string text)
    {
        // Reading stops at the first part that is not a number, so "20.x" gives 20.0.0 and
        // "lts/iron" gives 0.0.0.
        var parts = Partial(text).Numbers;
        return new(parts.ElementAtOrDefault(0), parts.ElementAtOrDefault(1), parts.ElementAtOrDefault(2));
    }

    /// <summary>
    /// Whether <paramref name="version"/> satisfies <paramref name="range"/> — npm's semver, which is
    /// what a `.nvmrc` and `engines.node` are written in.
    /// </summary>
    /// <remarks>
    /// A range that will not read satisfies nothing.
    /// </remarks>
    public static bool Satisfies(string version, string range)
    {
        var v = Parse(version);
        // Of the alternatives joined by ||, one holding is enough. 19.1.0 fails "^18 || >=20",
        // while 20.3.0 passes.
        return range.Split("||").Any(set => SatisfiesAll(v, set.Trim()));
    }

    private static bool SatisfiesAll(Version v, string set)
    {
        // An empty or wildcard set allows every version, and so does an empty range.
        if (set.Length == 0 || set == "*" || set == "x" || set == "X") return true;
        var dash = set.Split(" - ");
        // Hyphen range with an inclusive upper end: "1.2 - 2.3" means >=1.2.0 and <2.4.0.
        if (dash.Length == 2) return v >= Lower(dash[0].Trim()) && Below(v, dash[1].Trim());
        // Each operator is joined to its version, so ">= 18 < 21" splits into two comparators, and
        // all of them must hold.
        var tokens = set.Replace(">= ", ">=").Replace("<= ", "<=").Replace("> ", ">").Replace("< ", "<")
            .Replace("= ", "=").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return tokens.Length > 0 && tokens.All(token => Comparator(v, token));
    }

    private static bool Comparator(Version v, string token)
    {
        // With partial versions, "<=14.2" takes in 14.2.9 and ">14" starts at 15.0.0, while
        // ">=14.2" and "<14.2" both turn at 14.2.0.
        if (token.StartsWith(">=")) return v >= Lower(token[2..]);
        if (token.StartsWith("<=")) return Below(v, token[2..]);
        if (token.StartsWith('>')) return !Below(v, token[1..]);
        if (token.StartsWith('<')) return v < Lower(token[1..]);
        // A leading = is dropped, and the rest is read as a caret, tilde or plain version.
        if (token.StartsWith('=')) token = token[1..];
        if (token.StartsWith('^'))
        {
            // The leftmost non-zero component may not move.
            var parts = Partial(token[1..]).Numbers;
            var low = Lower(token[1..]);
            // ^1.2.3 stops before 2.0.0, ^0.2.3 before 0.3.0 and ^0.0.3 before 0.0.4. ^0 stops
            // before 1.0.0, and ^0.0 before 0.1.0.
            var high = low.Major > 0 || parts.Count == 1 ? new Version(low.Major + 1, 0, 0)
                : low.Minor > 0 || parts.Count == 2 ? new Version(0, low.Minor + 1, 0)
                : new Version(0, 0, low.Patch + 1);
            return v >= low && v < high;
        }
        if (token.StartsWith('~'))
        {
            var parts = Partial(token[1..]).Numbers;
            var low = Lower(token[1..]);
            // ~1 stops before 2.0.0, while ~1.2 and ~1.2.3 stop before 1.3.0.
            var high = parts.Count == 1 ? new Version(low.Major + 1, 0, 0) : new Version(low.Major, low.Minor + 1, 0);
            return v >= low && v < high;
        }
        return InXRange(v, token);
    }

    private static bool InXRange(Version v, string text)
    {
        var parts = Partial(text).Numbers;
        // Only the components written must match, so "20" takes any 20.x.x and "20.11.1" just
        // itself.
        if (parts.Count >= 1 && v.Major != parts[0]) return false;
        if (parts.Count >= 2 && v.Minor != parts[1]) return false;
        if (parts.Count >= 3 && v.Patch != parts[2]) return false;
        // A token that yields no number, like "lts/iron", matches nothing unless it is a wildcard.
        return parts.Count > 0 || text.Trim() is "*" or "x" or "X";
    }

    private static Version Lower(string text) => Parse(text);

    /// <summary>Below the first version past those the partial one covers, so `14.2` takes in `14.2.*`.</summary>
    private static bool Below(Version v, string text)
    {
        var parts = Partial(text).Numbers;
        // This is the exclusive bound just past the partial version, so "14.2" gives 14.3.0. With
        // no number, every version is below.
        var high = parts.Count switch
        {
            0 => new Version(int.MaxValue, 0, 0),
            1 => new Version(parts[0] + 1, 0, 0),
            2 => new Version(parts[0], parts[1] + 1, 0),
            _ => new Version(parts[0], parts[1], parts[2] + 1),
        };
        return v < high;
    }

    public readonly record struct Version(int Major, int Minor, int Patch) : IComparable<Version>
    {
        /// <summary>
        /// Ordered by major, then minor, then patch, which agrees with the record's member-wise
        /// equality.
        /// </summary>
        public int CompareTo(Version other) =>
            Major != other.Major ? Major.CompareTo(other.Major)
            : Minor != other.Minor ? Minor.CompareTo(other.Minor)
            : Patch.CompareTo(other.Patch);

        public static bool operator <(Version a, Version b) => a.CompareTo(b) < 0;
        public static bool operator >(Version a, Version b) => a.CompareTo(b) > 0;
        public static bool operator <=(Version a, Version b) => a.CompareTo(b) <= 0;
        public static bool operator >=(Version a, Version b) => a.CompareTo(b) >= 0;
    }

    /// <summary>The digits there, and whether something was left over that stopped the reading.</summary>
    /// <remarks>
    /// What follows a `-` or `+` is left out, so a prerelease or build suffix orders with its release.
    /// </remarks>
    private static (List<int> Numbers, bool Leftover) Partial(string text)
    {
        var numbers = new List<int>();
        // "v20.1.0-rc.1" reads as [20, 1, 0], "20.x" as [20] with something left over, and an
        // empty text gives no numbers.
        foreach (var part in text.Trim().TrimStart('v', 'V').Split('-', '+')[0].Split('.'))
        {
            if (!int.TryParse(part, out var n)) return (numbers, true);
            numbers.Add(n);
        }
        return (numbers, false);
    }
}
