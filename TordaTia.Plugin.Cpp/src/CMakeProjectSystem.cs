using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// Opens a folder that is CMake's to build and shows its targets: the ones
/// cmake's codemodel lists when the folder has been configured, otherwise the
/// ones its listing files declare.
/// </summary>
internal sealed partial class CMakeProjectSystem : IProjectSystem
{
    /// <summary>Folders the project's own build may create: left out of the
    /// build inputs and of the tree.</summary>
    private static readonly string[] OutputFolders = ["build", "out", ".vs", ".cache"];

    /// <summary>The input each folder was last configured for, so opening it
    /// configures once per change rather than each time.</summary>
    private readonly ConcurrentDictionary<string, string> _configuredFor = new(StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public event Action<string>? TreeChanged;
    /// <inheritdoc />
    public string Id => "cmake";
    /// <inheritdoc />
    public string DisplayName => "CMake";

    private readonly CMake _cmake;

    /// <summary>Whether opening a project configures it when one of its
    /// configure inputs changed.</summary>
    private readonly Func<bool> _configureOnOpen;
    /// <summary>Where a configure says how it went.</summary>
    private readonly IOutputPane _output;

    public CMakeProjectSystem(CMake cmake, Func<bool> configureOnOpen, IOutputPane output)
    {
        _cmake = cmake;
        _configureOnOpen = configureOnOpen;
        _output = output;
        // A finished configure raises TreeChanged for its root, so the tree is loaded again with
        // the codemodel that configure produced.
        cmake.Configured += root => TreeChanged?.Invoke(root);
    }

    /// <inheritdoc />
    public bool CanLoad(string folder) => CMake.IsProject(folder);

    /// <inheritdoc />
    public bool IsProjectFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".cmake", StringComparison.OrdinalIgnoreCase)
            || CMakePresets.FileNames.Contains(name, StringComparer.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    /// <remarks>
    /// The codemodel's targets are what is listed when there is one, the
    /// declared targets otherwise: neither waits for a configure, which runs
    /// in the background when an input changed.
    /// </remarks>
    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        // Trailing separators are trimmed so that /p/ and /p share one _configuredFor entry and
        // equal Path.GetDirectoryName of the root's CMakeLists.txt in Declared.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var configuration = _cmake.CurrentConfiguration(root);
        // Read before any configure starts, the tree shows whatever the build folder already
        // holds, even when that is null or stale. TreeChanged brings the new model.
        var model = CMake.CodeModel(root, configuration);
        // The setting is asked on every load, so changing it applies to the next open.
        if (_configureOnOpen() && NeedsConfigure(root, configuration))
            ConfigureInBackground(root, configuration);
        return Task.FromResult<ProjectNode>(Tree(root, model));
    }

    /// <summary>Whether configuring a folder would change anything: no
    /// configure cmake already answered, or a configure input has been
    /// written since.</summary>
    private static bool NeedsConfigure(string root, string configuration)
    {
        var reply = CMakeFileApi.ReplyIndex(
            CMake.BuildDirectory(root, configuration));
        // No reply index means cmake never answered for this configuration's build directory.
        if (reply is null) return true;
        var answered = File.GetLastWriteTimeUtc(reply);
        // Strictly later: an input written in the same timestamp tick as the reply doesn't count.
        return BuildInputs(root).Any(f => File.GetLastWriteTimeUtc(f) > answered);
    }

    /// <summary>Configures one folder off the thread that called it, and says
    /// when the answer is in.</summary>
    private void ConfigureInBackground(string root, string configuration)
    {
        // Once per input rather than once per call: the build's own configure
        // deletes the reply and rewrites it even when the configure found
        // nothing to change, and each of those lands here.
        var inputs = string.Join("|", BuildInputs(root).Select(f => $"{f}:{File.GetLastWriteTimeUtc(f).Ticks}"))
                     + "|" + configuration;
        // The key holds each input's path and write time plus the configuration, so switching
        // configuration configures again even when no file changed.
        if (_configuredFor.TryGetValue(root, out var answered) && answered == inputs) return;
        // Recorded before the configure runs, so a configure that fails isn't retried until an
        // input or the configuration changes.
        _configuredFor[root] = inputs;
        _ = Task.Run(async () =>
        {
            _output.WriteLine($"Configuring {Path.GetFileName(root)} ({configuration})…");
            try
            {
                // A non-zero exit code is a failed configure. Its diagnostics are left to Build.
                if (await _cmake.ConfigureAsync(root, configuration, _output, CancellationToken.None) != 0)
                    _output.WriteLine("CMake couldn't configure the project; Build shows why in the Error List.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                _output.WriteLine("Couldn't configure: " + error.Message);
            }
        });
    }

    /// <summary>The listing files, `.cmake` modules and preset files under a
    /// folder, up to six directories deep, leaving out hidden folders and the
    /// output ones.</summary>
    private static IEnumerable<string> BuildInputs(string root)
    {
        // Collected eagerly, so each call is a snapshot taken when it runs.
        var files = new List<string>();

        void Scan(string directory, int depth)
        {
            try
            {
                // An I/O or access error drops the rest of that directory and everything under it.
                // The scan carries on with its siblings.
                files.AddRange(Directory.EnumerateFiles(directory).Where(f =>
                {
                    var fileName = Path.GetFileName(f);
                    return fileName.Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase)
                        || fileName.EndsWith(".cmake", StringComparison.OrdinalIgnoreCase)
                        || CMakePresets.FileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);
                }));
                // Depth counts down from 6 at the root. A directory reached at 0 has its files
                // read but not its subdirectories, so root/a/b/c/d/e/f/CMakeLists.txt is found and
                // nothing under f is.
                if (depth == 0) return;
                foreach (var subdirectory in Directory.EnumerateDirectories(directory))
                {
                    var folderName = Path.GetFileName(subdirectory);
                    // Hidden and output folders are skipped by name at every level, so src/build
                    // is left out as well as build.
                    if (!folderName.StartsWith('.')
                        && !OutputFolders.Contains(folderName, StringComparer.OrdinalIgnoreCase))
                        Scan(subdirectory, depth - 1);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
            }
        }

        Scan(root, 6);
        return files;
    }

    private static ProjectNode Tree(string root, CMakeCodeModel? model)
    {
        var project = Path.Combine(root, "CMakeLists.txt");
        // Declared runs even when there is a codemodel, because its project name is the fallback
        // when the model has none.
        var (name, declared) = Declared(root);
        // Executables first, then by name ignoring case.
        var targets = model is not null
            ? model.Targets.OrderBy(t => t.IsExecutable ? 0 : 1)
                   .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                   .Select(t => TargetNode(root, t))
                   .ToList()
            : declared.Select(d => new ProjectNode(d.Name, ProjectNodeKind.Project)
                      {
                          // The nodes carry the target's identity, as the
                          // configured ones do.
                          Path = TargetKey(d.File, d.Name),
                          Detail = d.Executable ? "executable (not configured yet)" : "library (not configured yet)",
                          IsRunnable = d.Executable,
                      })
                      .ToList();
        // The title is the codemodel's project name, then the declared one, then the folder's
        // name.
        var node = new ProjectNode(model?.ProjectName ?? name ?? Path.GetFileName(root), ProjectNodeKind.Project)
        {
            Path = project, Detail = "CMake",
            Children = targets.Count > 0 ? [new ProjectNode("Targets", ProjectNodeKind.Folder)
                {
                    // There is no Targets folder at all when nothing was found.
                    Children = targets, IsExpanded = true,
                }] : [],
            ContentDirectory = root,
            // The usual build folders don't show here.
            ExcludedDirectories = OutputFolders.Select(f => Path.Combine(root, f)).ToArray(),
            IsExpanded = true,
            Configurations = CMake.Configurations(root),
        };
        return node;
    }

    /// <summary>One target's node: what it is called, its kind, where it is
    /// declared, and what it is built from.</summary>
    private static ProjectNode TargetNode(string root, CMakeTarget target)
    {
        // Keyed the same way as the unconfigured nodes, from the listing file in the target's
        // source directory, so the two kinds of node can match.
        var node = new ProjectNode(target.Name, ProjectNodeKind.Project)
        {
            Path = TargetKey(Path.Combine(target.SourceDirectory, "CMakeLists.txt"), target.Name),
            Detail = target.Description,
            Children = target.Sources.Select(s => new ProjectNode(
                            Path.GetRelativePath(target.SourceDirectory, s), ProjectNodeKind.File) { Path = s })
                        .ToArray(),
            IsRunnable = target.IsExecutable,
        };
        return node;
    }

    /// <summary>What a target is known by within its project: the file that
    /// declares it, and which of those it is.</summary>
    internal static string TargetKey(string listsFile, string target) => listsFile + "::" + target;

    /// <summary>The target a node's identity is, null when it isn't one.</summary>
    internal static string? TargetName(string? key)
    {
        // Split at the last :: because the path comes first: "/p/CMakeLists.txt::app" gives app. A
        // null key, or one starting with ::, gives null.
        var separator = key?.LastIndexOf("::", StringComparison.Ordinal) ?? -1;
        return separator > 0 ? key![(separator + 2)..] : null;
    }

    /// <summary>Every declaration cmake would read, in the order of the paths
    /// of its listing files: the project's own name and the targets it
    /// declares, without running cmake, for a folder not configured yet.
    /// Directives whose enclosing name is a variable can't be matched by a
    /// script and aren't reported; cmake is what has the last word.</summary>
    internal static (string? Project, List<(string Name, bool Executable, string File)> Targets) Declared(string root)
    {
        string? project = null;
        var targets = new List<(string, bool, string)>();
        // Paths sort ignoring case, so /p/a/CMakeLists.txt comes before /p/CMakeLists.txt. That is
        // why the project name is taken only from the root's own file.
        foreach (var file in BuildInputs(root)
            .Where(f => Path.GetFileName(f).Equals("CMakeLists.txt", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase))
        {
            string text;
            // Comments are removed before matching. A file that can't be read is skipped.
            try { text = Comment().Replace(File.ReadAllText(file), ""); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { continue; }
            // The first project() in the root's own file names the project. The comparison relies
            // on root having no trailing separator.
            if (project is null && string.Equals(Path.GetDirectoryName(file), root, StringComparison.OrdinalIgnoreCase)
                                && Project().Match(text) is { Success: true } p)
                project = p.Groups["name"].Value;
            foreach (Match match in Target().Matches(text))
            {
                var rest = match.Groups["rest"].Value;
                // IMPORTED and ALIAS targets aren't built by this project. The words are matched
                // case-sensitively anywhere in the arguments.
                if (rest.Contains("IMPORTED", StringComparison.Ordinal)
                    || rest.Contains("ALIAS", StringComparison.Ordinal)) continue;
                // The command is matched ignoring case, so ADD_EXECUTABLE counts as an executable.
                targets.Add((match.Groups["name"].Value,
                    match.Groups["command"].Value.Equals("add_executable", StringComparison.OrdinalIgnoreCase),
                    file));
            }
        }
        return (project, targets);
    }

    /// <summary>A line's `#` comment to its end, the way CMake ignores it, so
    /// that a <c>project(</c> or an <c>add_executable(</c> inside one isn't
    /// taken for a declaration.</summary>
    [GeneratedRegex(@"#[^\n]*")]
    private static partial Regex Comment();

    /// <summary>
    /// The name must follow the parenthesis directly, so project(${NAME}) isn't matched. The \b
    /// keeps my_project( from matching.
    /// </summary>
    [GeneratedRegex(@"\bproject\s*\(\s*(?<name>[A-Za-z0-9_.+-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex Project();

    /// <summary>
    /// rest stops at the first closing parenthesis, which ends the match there.
    /// </summary>
    [GeneratedRegex(@"\b(?<command>add_executable|add_library)\s*\(\s*(?<name>[A-Za-z0-9_.+-]+)(?<rest>[^)]*)\)",
        RegexOptions.IgnoreCase)]
    private static partial Regex Target();
}
