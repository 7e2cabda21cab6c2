using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Enumeration;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Git;

namespace TordaTia.Studio.Views;

// One row in the file list: a logical project node or a file/folder in the filesystem.
internal sealed class FileNode : INotifyPropertyChanged
{
    // Folders that are never shown: they exist outside the build graph's inputs and swamp the tree.
    private static readonly HashSet<string> HiddenNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", "bin", "obj", "node_modules", "__pycache__", ".venv",
    };

    private readonly FileNode _parent;
    private readonly List<FileNode> _logicalChildren = new();
    private readonly HashSet<string> _expanded;
    private readonly IReadOnlyCollection<string> _excluded;
    private bool _isExpanded;
    private bool _isStartup;
    private bool _loaded;
    private GitFileState _gitState;

    public FileNode(string fullPath, bool isDirectory, FileNode parent = null, IReadOnlyCollection<string> excluded = null, HashSet<string> expanded = null)
    {
        FullPath = fullPath;
        IsDirectory = isDirectory;
        IsFileSystemEntry = true;
        _parent = parent;
        _excluded = excluded ?? Array.Empty<string>();
        _expanded = expanded;
        // Trailing separators are trimmed so "src/" names "src". A root such as "/" trims to
        // nothing, so the name falls back to the full path.
        var leaf = Path.GetFileName(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        Name = leaf.Length > 0 ? leaf : fullPath;
        if (isDirectory)
        {
            Children.Add(new FileNode()); // placeholder until the folder is opened
        }
        // Runs last because Key and Refresh need _parent, _excluded and _expanded assigned.
        RestoreExpansion();
    }

    public FileNode(ProjectNode project, FileNode parent, HashSet<string> expanded)
    {
        Project = project;
        _parent = parent;
        _expanded = expanded;
        FullPath = project.Path ?? project.ContentDirectory ?? "";
        // Name must be set before the children are built, because each child's constructor reads
        // its Key through this node.
        Name = project.Name;
        // A folder a project system only groups under (CMake's Targets) has no path: it isn't a folder on disk.
        IsDirectory = project.Kind == ProjectNodeKind.Folder && project.Path is not null;
        // The pattern binds first, so this reads (Folder or File) && Path is not null: only folder
        // and file nodes that have a path count as disk entries.
        IsFileSystemEntry = project.Kind is ProjectNodeKind.Folder or ProjectNodeKind.File && project.Path is not null;
        _excluded = project.ExcludedDirectories;
        foreach (var child in project.Children)
        {
            _logicalChildren.Add(new FileNode(child, this, expanded));
        }
        if (_logicalChildren.Count > 0 || project.ContentDirectory is not null)
        {
            Children.Add(new FileNode()); // placeholder until children are loaded
        }
        // Runs after the children exist, since expanding calls Refresh, which copies
        // _logicalChildren. A "~" key means the user collapsed a project that defaults to
        // expanded.
        if (expanded is null || !RestoreExpansion())
        {
            IsExpanded = project.IsExpanded && (expanded is null || !expanded.Contains("~" + Key));
        }
    }

    // A copy holding just the matches: file system entries never load their children (going lazy for a
    // search, and adopting a source's loaded subtree, makes a second display share nodes with the first).
    private FileNode(FileNode source, List<FileNode> children)
    {
        FullPath = source.FullPath;
        Name = source.Name;
        Project = source.Project;
        IsDirectory = source.IsDirectory;
        IsFileSystemEntry = source.IsFileSystemEntry;
        // The copy shares the original parent, so its Key and OwningProject resolve through the
        // original tree.
        _parent = source._parent;
        _excluded = source._excluded;
        _isStartup = source._isStartup;
        // Marked loaded so expanding a search copy never rescans it.
        _loaded = true;
        IsSearchResult = true;
        foreach (var child in children)
        {
            Children.Add(child);
        }
        // Set through the field so the setter raises no event and triggers no load.
        _isExpanded = children.Count > 0;
    }

    private FileNode() // placeholder child
    {
        FullPath = "";
        Name = "Loading…";
        IsPlaceholder = true;
        _excluded = Array.Empty<string>();
    }

    public string FullPath { get; } // "" for logical nodes
    public string Name { get; }
    public ProjectNode Project { get; }
    public bool IsDirectory { get; }
    public bool IsFileSystemEntry { get; }
    public bool IsPlaceholder { get; }
    public bool IsSearchResult { get; }
    public bool IsFile => IsFileSystemEntry && !IsDirectory && Project is null;
    public bool IsOpenable => !IsDirectory && FullPath.Length > 0 && File.Exists(FullPath);

    // The project this node belongs to, for building relative paths and target names.
    public ProjectNode OwningProject => Project?.Kind == ProjectNodeKind.Project ? Project : _parent?.OwningProject;
    /// <summary>
    /// The order is: the folder itself, the project's content directory, a solution file's folder,
    /// a file's folder, otherwise null.
    /// </summary>
    public string TargetDirectory => IsDirectory ? FullPath
        : Project?.ContentDirectory ?? (Project?.Kind == ProjectNodeKind.Solution && FullPath.Length > 0 ? Path.GetDirectoryName(FullPath) : IsFileSystemEntry ? Path.GetDirectoryName(FullPath) : null);

    private string ContentDirectory => IsDirectory ? FullPath : Project?.ContentDirectory;
    // Identifies this node within its parent, for remembering which folders were expanded.
    private string Key => _parent is null ? Name : _parent.Key + "/" + Name;

    public ObservableCollection<FileNode> Children { get; } = new();

    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsStartup
    {
        get => _isStartup;
        private set
        {
            if (_isStartup == value)
            {
                return;
            }
            _isStartup = value;
            PropertyChanged?.Invoke(this, new(nameof(IsStartup)));
        }
    }

    public GitFileState GitState
    {
        get => _gitState;
        set
        {
            if (_gitState == value)
            {
                return;
            }
            _gitState = value;
            PropertyChanged?.Invoke(this, new(nameof(GitState)));
        }
    }

    /// <summary>
    /// A project is tracked by its content directory. Placeholders give "", which UpdateGitStates
    /// maps to None.
    /// </summary>
    public string GitPath => Project?.Kind == ProjectNodeKind.Project && Project.ContentDirectory is { } content ? content : IsPlaceholder ? "" : FullPath;

    public void UpdateGitStates(Func<string, GitFileState> stateOf)
    {
        GitState = GitPath.Length > 0 ? stateOf(GitPath) : GitFileState.None;
        foreach (var child in Children)
        {
            child.UpdateGitStates(stateOf);
        }
    }

    public void MarkStartup(Func<string, bool> isStartup)
    {
        IsStartup = Project?.Kind == ProjectNodeKind.Project && isStartup(FullPath);
        // Search copies have no logical children, so their shown children are walked instead.
        foreach (var child in IsSearchResult ? Children : (IEnumerable<FileNode>)_logicalChildren)
        {
            child.MarkStartup(isStartup);
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value)
            {
                return;
            }
            _isExpanded = value;
            // Loads only the first time; later collapses and re-expansions show the same nodes
            // until Refresh is called.
            if (value && !_loaded)
            {
                _loaded = true;
                Refresh(); // lazily fill in the folder's contents the first time it is opened
            }
            PropertyChanged?.Invoke(this, new(nameof(IsExpanded)));
        }
    }

    // True when any segment of a path relative to a project or its content directory is noise rather
    // than source: a build output or a control folder, at any depth.
    public static bool IsHiddenPath(string relativePath)
    {
        // Splits on both separators, so "src/bin/Debug/a.dll" is hidden by its "bin" segment.
        return relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(HiddenNames.Contains);
    }

    // Records which folders are expanded (and which projects were collapsed from their IsExpanded flag),
    // using paths relative to the tree, so a refresh can restore the same layout.
    public void CollectExpanded(HashSet<string> keys)
    {
        if (IsPlaceholder)
        {
            return;
        }
        // Both markers are cleared first so a folder collapsed since the last pass loses its
        // record. Unloaded folders only hold a placeholder, so keys recorded deeper down are left
        // as they were.
        keys.Remove(Key);
        keys.Remove("~" + Key);
        if (IsExpanded)
        {
            keys.Add(Key);
        }
        else if (Project?.IsExpanded == true)
        {
            keys.Add("~" + Key);
        }
        foreach (var child in Children)
        {
            child.CollectExpanded(keys);
        }
    }

    // Applies the remembered expansion state; true if this node was expanded last time.
    private bool RestoreExpansion()
    {
        if (_expanded is null || !_expanded.Contains(Key))
        {
            return false;
        }
        IsExpanded = true;
        return true;
    }

    // Rescans this node (and any part of the tree that is open) from the updated filesystem. Logical
    // projects contribute their own children and, when they have a content directory, whatever files and
    // directories that directory now holds; the rest come from the directory alone. Surviving nodes are
    // reused by path so that expansion state and a folder's loaded contents are preserved across the
    // refresh; newly appearing directories start expanded when they were remembered as expanded.
    public void Refresh()
    {
        if (!_loaded || IsSearchResult || _logicalChildren.Count == 0 && ContentDirectory is null)
        {
            return; // was never opened, or shows no directory contents
        }

        var target = new List<FileNode>(_logicalChildren);
        if (ContentDirectory is { } directory)
        {
            // Includes nested descendants so a file that moves between top level and a host's
            // foldout (for example Form1.Designer.cs) keeps its node. DistinctBy keeps
            // ToDictionary from throwing on a repeated path.
            var existing = Children.Concat(Children.SelectMany(c => c.Descendants()))
                .Where(c => c.IsFileSystemEntry && c.Project is null)
                .DistinctBy(c => c.FullPath, StringComparer.Ordinal).ToDictionary(c => c.FullPath, StringComparer.Ordinal);
            try
            {
                var info = new DirectoryInfo(directory);
                foreach (var sub in info.EnumerateDirectories().Where(d => !HiddenNames.Contains(d.Name) && !IsExcluded(d.FullName)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // A node is reused only when it is still the same kind; a file replaced by a
                    // folder of the same name gets a fresh node.
                    target.Add(existing.GetValueOrDefault(sub.FullName) is { IsDirectory: true } reused ? reused : new FileNode(sub.FullName, true, this, _excluded, _expanded));
                }
                var files = info.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(file => existing.GetValueOrDefault(file.FullName) is { IsDirectory: false } reused ? reused : new FileNode(file.FullName, false, this, _excluded, _expanded)).ToList();
                // ".ext", ".Designer.ext" and ".aspx.cs" forms are one file in several roles: the
                // longest shorter sibling that starts one of them hosts it.
                var parents = NestingParents(files.Select(f => f.Name).ToList());
                foreach (var file in files)
                {
                    // A file with a host is left out of target, so it appears only under that
                    // host. For a.xaml, a.xaml.cs and a.xaml.cs.bak, the .bak nests under
                    // a.xaml.cs, which nests under a.xaml.
                    file.SetNested(files.Where(f => parents.TryGetValue(f.Name, out var p) && p == file.Name).ToList());
                    if (!parents.ContainsKey(file.Name))
                    {
                        target.Add(file);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The folder disappeared or isn't readable right now; leave its last known contents.
            }
        }

        Sync(target);
        // Each child returns at once unless it is an opened folder or project, so only the open
        // part of the tree is rescanned.
        foreach (var child in target)
        {
            child.Refresh();
        }
    }

    // What a filter pattern matches names by: plain text is a case-insensitive substring, anything with
    // * or ? is a wildcard.
    public static Func<string, bool> NameMatcher(string search)
    {
        search = search.Trim();
        // For example, "Form" matches "MyForm.cs" anywhere in the name, while "*.cs" must match
        // the whole name.
        return search.AsSpan().IndexOfAny('*', '?') < 0
            ? name => name.Contains(search, StringComparison.OrdinalIgnoreCase)
            : name => FileSystemName.MatchesSimpleExpression(search.AsSpan(), name, ignoreCase: true);
    }

    public const int MaxMatches = 1000; // bounds the results of one filter pattern so it stays instant.

    // A copy of the subtree holding what matches plus the folders above each match; directory contents
    // are filtered straight from disk (past what the tree has loaded), and `remaining` counts the
    // files that may still be shown.
    public FileNode Filter(Func<string, bool> matches, ref int remaining, CancellationToken cancel)
    {
        cancel.ThrowIfCancellationRequested(); // a newer pattern supersedes an abandoned scan
        if (IsPlaceholder || remaining <= 0)
        {
            return null;
        }
        // Folders always have a content directory, so only files and empty logical nodes are
        // matched by name. Folders and projects with content are kept only for what matches
        // beneath them.
        if (_logicalChildren.Count == 0 && ContentDirectory is null) // a leaf: shows as-is, or not at all
        {
            if (!matches(Name))
            {
                return null;
            }
            remaining--;
            return new FileNode(this, new List<FileNode>());
        }

        var kept = new List<FileNode>();
        foreach (var child in _logicalChildren)
        {
            if (child.Filter(matches, ref remaining, cancel) is { } keptChild)
            {
                kept.Add(keptChild);
            }
        }
        if (ContentDirectory is { } directory)
        {
            try
            {
                var info = new DirectoryInfo(directory);
                // Unlike Refresh, this walks the disk past what the tree has opened, so reparse
                // points are skipped to keep links and junctions from leading the scan into loops.
                foreach (var sub in info.EnumerateDirectories().Where(d => !HiddenNames.Contains(d.Name) && !IsExcluded(d.FullName) && !d.Attributes.HasFlag(FileAttributes.ReparsePoint)).OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // No expanded set is passed, so this temporary node never restores expansion
                    // and never loads from disk in its constructor; Filter alone reads the folder.
                    if (new FileNode(sub.FullName, true, this, _excluded).Filter(matches, ref remaining, cancel) is { } keptSub)
                    {
                        kept.Add(keptSub);
                    }
                }
                foreach (var file in info.EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
                {
                    // Checked per file because the budget can run out inside this loop; subfolder
                    // calls stop on their own when it reaches zero.
                    if (remaining <= 0)
                    {
                        break;
                    }
                    if (matches(file.Name))
                    {
                        remaining--;
                        // Built as a plain node first, then copied into a search result with no
                        // children.
                        kept.Add(new FileNode(new FileNode(file.FullName, false, this, _excluded), new List<FileNode>()));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // unreadable right now; count with what we found
            }
        }
        return kept.Count > 0 ? new FileNode(this, kept) : null;
    }

    // Brings the observable children in line with the target order, keeping nodes that are still present.
    private void Sync(List<FileNode> target)
    {
        for (var i = 0; i < target.Count; i++)
        {
            // Positions before i already hold target[0..i-1], so target[i] is either further down
            // (move it up) or absent (insert). Target must not hold duplicates.
            if (i >= Children.Count || Children[i] != target[i])
            {
                var from = Children.IndexOf(target[i]);
                if (from > i)
                {
                    Children.Move(from, i);
                }
                else
                {
                    Children.Insert(i, target[i]);
                }
            }
        }
        // Whatever is not in target, the placeholder included, ends up past the end and is dropped
        // here.
        while (Children.Count > target.Count)
        {
            Children.RemoveAt(Children.Count - 1);
        }
    }

    // A file's sub-files (ending, backup, generator output), offered under it as a foldout.
    private void SetNested(List<FileNode> nested)
    {
        Sync(nested);
        if (nested.Count == 0)
        {
            // Sync has already removed the old nested nodes.
            IsExpanded = false; // no foldout arrow, so drop any remembered expansion
        }
    }

    private IEnumerable<FileNode> Descendants()
    {
        foreach (var child in Children)
        {
            yield return child;
            foreach (var nested in child.Descendants())
            {
                yield return nested;
            }
        }
    }

    // Forms of one file that live together under their base name: "Window1.xaml" hosts
    // "Window1.xaml.cs", "foo.tar" hosts "foo.tar.bak", "Form1.cs" hosts "Form1.Designer.cs" and
    // "PageController.aspx" hosts "PageController.aspx.cs". The longest shorter sibling that one of
    // them derives from hosts each.
    internal static Dictionary<string, string> NestingParents(IReadOnlyList<string> names)
    {
        var parents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            string parent = null;
            foreach (var candidate in names)
            {
                // Only strictly shorter names can host, and the longest qualifying one wins, so
                // nesting is one level per host.
                if (candidate.Length < name.Length && DerivesFrom(name, candidate) && (parent is null || candidate.Length > parent.Length))
                {
                    parent = candidate;
                }
            }
            if (parent is not null)
            {
                parents[name] = parent;
            }
        }
        return parents;
    }

    /// <summary>
    /// The second form covers "Form1.Designer.cs" from "Form1.cs": same extension, same stem before
    /// a dot. A Length &gt; 0 stem stops ".gitignore" from hosting by that rule, and Length &gt; 1
    /// ignores a bare trailing dot.
    /// </summary>
    private static bool DerivesFrom(string child, string parent) =>
        child.StartsWith(parent + ".", StringComparison.OrdinalIgnoreCase)
        || Path.GetExtension(parent) is { Length: > 1 } extension
            && parent[..^extension.Length] is { Length: > 0 } stem
            && child.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
            && child.StartsWith(stem + ".", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the primary separator is trimmed from excluded entries before comparing.
    /// </summary>
    private bool IsExcluded(string directory) => _excluded.Any(e => string.Equals(e.TrimEnd(Path.DirectorySeparatorChar), directory, DocumentService.PathComparison));
}
