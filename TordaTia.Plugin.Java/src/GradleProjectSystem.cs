namespace TordaTia.Plugin.Java;

using TordaTia.Sdk;

using System.Security.Cryptography;
using System.Text;

/// <summary>Reads the Gradle structure of a folder: the modules, their dependencies and the Android variants. With a
/// <see cref="GradleModelQuery"/> the structure is read from the Gradle tooling model; without one it is read from the
/// files. A model that is not in the cache is shown immediately from the files and replaced once the Gradle daemon has
/// answered, which can take its time - the tree is never held back for it.</summary>
internal sealed class GradleProjectSystem : IProjectSystem
{
    private static readonly string[] OutputFolders = [ "build", ".gradle", "bin", "out", ".kotlin" ];
    private readonly Lock _gate = new();
    private readonly Dictionary<string, (string Stamp, string Model)> _models = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Stamp, CancellationTokenSource Cancel)> _queries = new(StringComparer.OrdinalIgnoreCase);

    public GradleProjectSystem(GradleModelQuery? query = null, string? cacheDirectory = null)
    {
        this._query = query;
        this._cacheDirectory = cacheDirectory;
    }

    private readonly GradleModelQuery? _query;
    private readonly string? _cacheDirectory;

    public event Action<string>? TreeChanged;

    public string Id => "gradle";

    public string DisplayName => "Gradle";

    public bool CanLoad(string folder) => GradleBuild.IsBuildRoot(folder);

    public bool IsProjectFile(string path)
    {
        var name = Path.GetFileName(path);
        return name.EndsWith(".gradle", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".gradle.kts", StringComparison.OrdinalIgnoreCase)
            || name.Equals("libs.versions.toml", StringComparison.OrdinalIgnoreCase)
            || name.Equals("gradle.properties", StringComparison.OrdinalIgnoreCase);
    }

    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken)
    {
        // The folder is the key for the memory, the running queries and the cache file name, so a
        // trailing separator or a relative path must not make it a different folder.
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (this._query == null)
        {
            return Task.FromResult(Tree(GradleBuild.Read(folder)));
        }
        var stamp = Stamp(folder);
        var cached = CachedModel(folder);
        if (cached?.Stamp != stamp)
        {
            Ask(folder, stamp);
        }
        // A cached model whose stamp is stale is still preferred to the files while the new query
        // runs; the files are read only when nothing is cached.
        return Task.FromResult(Tree(cached?.Build ?? GradleBuild.Read(folder)));
    }

    public (string Root, GradleModule Project, IReadOnlyList<GradleModule> Modules) Read(string folder)
    {
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Unlike LoadAsync this starts no query, and it returns a cached model even when its stamp
        // no longer matches the folder.
        return this._query != null && CachedModel(folder) is { } cached ? cached.Build : GradleBuild.Read(folder);
    }

    /// <summary>The model the last query left for this folder, if there was one: from memory, or else from the cache
    /// file, whose content is then kept in memory.</summary>
    private (string Stamp, (string Root, GradleModule Project, IReadOnlyList<GradleModule> Modules) Build)? CachedModel(string folder)
    {
        lock (this._gate)
        {
            if (this._models.TryGetValue(folder, out var memory) && GradleModel.Parse(memory.Model) is { } read)
            {
                return (memory.Stamp, read);
            }
        }
        var file = CacheFile(folder);
        if (file == null || !File.Exists(file))
        {
            return null;
        }
        try
        {
            // The cache file holds the stamp on its first line and the model on the rest;
            // splitting into at most two parts keeps any newlines inside the model.
            var lines = File.ReadAllText(file).Split('\n', 2);
            if (lines.Length < 2 || GradleModel.Parse(lines[1]) is not { } read)
            {
                return null;
            }
            lock (this._gate)
            {
                // TryAdd, because a query that finished while the file was being read has stored a
                // newer model that the file content must not replace.
                this._models.TryAdd(folder, (lines[0], lines[1]));
            }
            return (lines[0], read);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Asks the Gradle daemon once for a folder whose state is not the stamped one. The answer is parsed
    /// before it is stored: an empty answer because the daemon could not be reached must not take the tree away
    /// from the folder, and must not be remembered as the folder's structure either - it is asked again once the
    /// stamp has changed.</summary>
    private void Ask(string folder, string stamp)
    {
        var cancellation = new CancellationTokenSource();
        lock (this._gate)
        {
            // At most one query runs per folder. One for the same stamp is never started twice,
            // and a query for an older stamp is cancelled.
            if (this._queries.TryGetValue(folder, out var running))
            {
                if (running.Stamp == stamp)
                {
                    return;
                }
                // The source can be null: a query that failed leaves its stamp behind without one.
                running.Cancel?.Cancel();
            }
            this._queries[folder] = (stamp, cancellation);
        }
        _ = Task.Run(async () =>
        {
            string? json = null;
            try
            {
                json = await this._query!(folder, cancellation.Token);
            }
            catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException)
            {
            }
            lock (this._gate)
            {
                // Only the latest query for the folder may store its answer; a superseded or
                // cancelled one is dropped here.
                if (!this._queries.TryGetValue(folder, out var current) || current.Cancel != cancellation)
                {
                    return;
                }
                // Keeping the stamp marks this state as already asked, so a failed answer is not
                // retried until the stamp changes.
                this._queries[folder] = (stamp, null!);
                if (json == null || GradleModel.Parse(json) == null)
                {
                    return;
                }
                this._models[folder] = (stamp, json!);
                this._queries.Remove(folder);
            }
            // Saving and raising the event happen outside the lock and on a pool thread, so
            // listeners must not assume the UI thread.
            Save(folder, stamp, json!);
            this.TreeChanged?.Invoke(folder);
        });
    }

    private void Save(string folder, string stamp, string json)
    {
        var file = CacheFile(folder);
        if (file == null)
        {
            return;
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, stamp + '\n' + json);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Where the model of a folder is kept between sessions: one file per folder, named by a digest of its
    /// path, so an open that has nothing newer to ask is shown from disk instead of from the daemon.</summary>
    private string? CacheFile(string folder)
    {
        return this._cacheDirectory == null
            ? null
            : Path.Combine(this._cacheDirectory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(folder.ToLowerInvariant()))).Substring(0, 32) + ".json");
    }

    /// <summary>Everything that decides what the structure of a folder looks like on disk: the path, the modification
    /// and the size of every build-system file down to nine levels of directories. Hidden directories,
    /// <c>node_modules</c> and the output folders are skipped.</summary>
    internal static string Stamp(string root)
    {
        var files = new List<string>();
        void Walk(string directory, int depth)
        {
            IEnumerable<string> subdirectories;
            try
            {
                // A directory that cannot be read is left out of the stamp together with
                // everything below it, rather than failing the whole stamp.
                files.AddRange(Directory.EnumerateFiles(directory).Where(f => IsBuildInput(f, root)));
                subdirectories = Directory.EnumerateDirectories(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return;
            }
            if (depth == 0)
            {
                return;
            }
            foreach (var sub in subdirectories)
            {
                var name = Path.GetFileName(sub);
                // Output folders are skipped because they hold no build input and would make the
                // walk slow.
                if (!name.StartsWith('.') && name != "node_modules" && !OutputFolders.Contains(name))
                {
                    Walk(sub, depth - 1);
                }
            }
        }
        // Depth 8 below the root gives the nine levels: directories at depth zero still have their
        // files listed, but their subdirectories are not visited.
        Walk(root, 8);
        // This text is part of every digest, so changing it makes every stored stamp stale and
        // every folder is asked again.
        var text = new StringBuilder("model 2\n");
        // Ordinal order makes the digest independent of the order in which the file system
        // enumerates.
        foreach (var file in files.Order(StringComparer.Ordinal))
        {
            var info = new FileInfo(file);
            text.Append(Path.GetRelativePath(root, file)).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('|').Append(info.Length).Append('\n');
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static bool IsBuildInput(string path, string root)
    {
        var name = Path.GetFileName(path);
        return name.EndsWith(".gradle", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".gradle.kts", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".versions.toml", StringComparison.OrdinalIgnoreCase)
            || name.Equals("gradle.properties", StringComparison.OrdinalIgnoreCase)
            || name.Equals("gradle-wrapper.properties", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(Path.Combine(root, "buildSrc", "src") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private ProjectNode Tree((string Root, GradleModule Project, IReadOnlyList<GradleModule> Modules) build)
    {
        var root = build.Project;
        var modules = build.Modules;
        var children = new List<ProjectNode>(DependencyNodes(root));
        if (modules.Count > 0)
        {
            children.Add(new ProjectNode("Projects", ProjectNodeKind.Folder) { Children = [.. modules.Select(m => ModuleNode(m, modules))], IsExpanded = true });
        }
        var settings = GradleBuild.SettingsFiles.Select(f => Path.Combine(root.Directory, f)).FirstOrDefault(File.Exists);
        return new ProjectNode(build.Root, ProjectNodeKind.Project)
        {
            Path = root.BuildFile ?? settings,
            Detail = "Gradle",
            Children = children,
            ContentDirectory = root.Directory,
            ExcludedDirectories = [.. Excluded(root), .. modules.Select(m => m.Directory)],
            IsExpanded = true,
            IsRunnable = IsRunnable(root),
            Configurations = AndroidVariants([root, .. modules]),
        };
    }

    /// <summary>The variants a launch can be made with - build types (<c>debug</c>, <c>release</c>) and product flavors
    /// (<c>pro</c>, <c>free</c>) - taken from every Android application module, the first application's default
    /// variant first. Applications only, because library variants are not launchable targets.</summary>
    internal static IReadOnlyList<string> AndroidVariants(IEnumerable<GradleModule> modules)
    {
        var apps = modules.Select(m => m.Android).OfType<AndroidModule>().Where(a => a.IsApp).ToList();
        if (apps.Count == 0)
        {
            return [];
        }
        // The first application's default variant comes first, and Distinct keeps its first place
        // without repeating it. For example, variants debug and release with default debug give
        // debug, release.
        return [.. apps.SelectMany(a => a.Variants).Prepend(apps[0].DefaultVariant).Distinct()];
    }

    /// <summary>A module is runnable when it has a Gradle file and is an application, a web app or an Android
    /// application. Modules without any Gradle file cannot be built and are never runnable.</summary>
    private static bool IsRunnable(GradleModule module)
    {
        return module.BuildFile != null && (module.IsApplication || module.IsWar || module.Android is { IsApp: true });
    }

    private static ProjectNode ModuleNode(GradleModule module, IReadOnlyList<GradleModule> all)
    {
        return new ProjectNode(module.Name, ProjectNodeKind.Project)
        {
            Path = module.BuildFile,
            Detail = module.BuildFile == null ? "(no build file)" : module.Android?.Detail ?? (module.IsWar ? "web app (war)" : module.IsApplication ? "application" : null),
            Children = [.. DependencyNodes(module)],
            // An unresolved module (a project('...') path that does not exist) has a directory that is not a folder:
            // the tree must not point at a path that cannot be there.
            ContentDirectory = Directory.Exists(module.Directory) ? module.Directory : null,
            ExcludedDirectories = [.. Excluded(module), .. all.Where(m => m != module && m.Directory.StartsWith(module.Directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).Select(m => m.Directory)],
            IsRunnable = IsRunnable(module),
        };
    }

    private static IEnumerable<ProjectNode> DependencyNodes(GradleModule module)
    {
        foreach (var (name, test) in new[] { ("Dependencies", false), ("Test Dependencies", true) })
        {
            var dependencies = module.Dependencies.Where(d => d.IsTest == test).ToList();
            if (dependencies.Count > 0)
            {
                yield return new ProjectNode(name, ProjectNodeKind.DependencyGroup)
                {
                    Children = [.. dependencies.OrderBy(d => d.IsProject ? 0 : 1).ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                        .Select(d => new ProjectNode(d.IsProject ? d.Name : d.Name.Split(':')[1], ProjectNodeKind.Dependency)
                        {
                            Detail = string.Join(" · ", new[] { d.IsProject ? "project" : d.Version, d.Configuration == "implementation" || d.Configuration == "testImplementation" ? null : d.Configuration }.Where(s => s != null)),
                        })],
                };
            }
        }
    }

    private static IEnumerable<string> Excluded(GradleModule module) => OutputFolders.Select(f => Path.Combine(module.Directory, f));
}
