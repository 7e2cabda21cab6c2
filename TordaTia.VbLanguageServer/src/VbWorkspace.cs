/*
 * Maintains two Roslyn solution snapshots, one loaded through MSBuild from a root folder and one
 * ad hoc "loose" project for files that belong to no loaded project, and routes each editor buffer
 * to whichever snapshot holds its path. Editor text is kept in _open so that edits made before or
 * during loading can be replayed onto the loaded solution, which then takes priority over the
 * loose copy. Every read and write of the snapshots and of _open happens under _gate. The edited
 * snapshots are never applied back to the MSBuild workspace, so its CurrentSolution keeps the disk
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;

namespace TordaTia.VbLanguageServer;

/// <summary>The project/solution model plus a catch-all of files that aren't part of one.</summary>
internal sealed class VbWorkspace : IDisposable {

    private Action<string> _log;

    /// <summary>
    /// Guards _open, _solution and _loose; Change calls SetText while already holding it, which
    /// works because Monitor locks are reentrant.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Keys are compared case-insensitively, so paths differing only in letter case share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, SourceText> _open = new Dictionary<string, SourceText>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Continuations run asynchronously so that awaiters of Loaded don't run inline inside
    /// TrySetResult in the finally block.
    /// </summary>
    private readonly TaskCompletionSource _loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    private MSBuildWorkspace? _msbuild;
    /// <summary>
    /// Stays null until a load succeeds, so until then every file goes to the loose project.
    /// </summary>
    private Solution? _solution;
    private Solution _loose;

    public VbWorkspace(Action<string> log) {
        _log = log;
        _loose = CreateLooseSolution();
    }

    /// <summary>Completes when <see cref="LoadAsync"/> has settled.</summary>
    public Task Loaded => _loaded.Task;

    public async Task LoadAsync(string? root) {
        try {
            if (root == null || !Directory.Exists(root)) return;
            var workspace = MSBuildWorkspace.Create();
            workspace.RegisterWorkspaceFailedHandler(e => _log($"MSBuild: {e.Diagnostic.Message}"));
            _msbuild = workspace;

            // Only the root folder itself is searched, and an .slnx file is taken before any .sln.
            var solution = Directory.EnumerateFiles(root, "*.slnx")
                .Concat(Directory.EnumerateFiles(root, "*.sln"))
                .FirstOrDefault();
            if (solution != null) {
                _log($"Loading {solution}");
                await workspace.OpenSolutionAsync(solution);
            } else {
                // Without a solution file, each .vbproj found by Projects is opened one at a time
                // in the order found.
                foreach (var project in Projects(root)) {
                    _log($"Loading {project}");
                    await workspace.OpenProjectAsync(project);
                }
            }

            lock (_gate) {
                var s = workspace.CurrentSolution;
                // Whatever the user had open now takes precedence over what was on disk.
                foreach (var (path, text) in _open) {
                    // A path can map to several documents, for example when it is linked into more
                    // than one project, so all of them get the text.
                    var ids = s.GetDocumentIdsWithFilePath(path);
                    foreach (var id in ids)
                        s = s.WithDocumentText(id, text);
                    // The loose copy is dropped only when the loaded solution really contains the
                    // path; otherwise it stays as the file's only home.
                    if (!ids.IsEmpty)
                        foreach (var id in _loose.GetDocumentIdsWithFilePath(path))
                            _loose = _loose.RemoveDocument(id);
                }
                _solution = s;
            }
            var count = workspace.CurrentSolution.Projects.Count(p => p.Language == "Visual Basic");
            _log($"Loaded {count} Visual Basic project(s)");
        } catch (Exception ex) {
            _log($"Couldn't load the projects: {ex.Message}");
        } finally {
            // Runs on success, failure and an early return alike, so Loaded always completes.
            _loaded.TrySetResult();
        }
    }

    // Depth-limited so that what's opened is the workspace and not whatever it contains.
    static readonly string[] SkippedFolders = ["bin", "obj", "node_modules", ".git", ".vs"];

    /// <summary>
    /// Walks folders depth-first with an explicit stack: the root is depth 0 and folders at depth 5
    /// are scanned but not descended into.
    /// </summary>
    private static IEnumerable<string> Projects(string root) {
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));
        while (pending.TryPop(out var current)) {
            IEnumerable<string> projects, folders;
            try {
                // ToList forces enumeration inside the try so that unreadable folders are caught
                // and skipped rather than thrown later.
                projects = Directory.EnumerateFiles(current.Path, "*.vbproj").ToList();
                folders = Directory.EnumerateDirectories(current.Path).ToList();
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var project in projects) yield return project;
            if (current.Depth >= 5) continue;
            foreach (var folder in folders.Where(f => !SkippedFolders.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)))
                pending.Push((folder, current.Depth + 1));
        }
    }

    public void Open(string path, string text)
        => SetText(path, SourceText.From(text));

    /// <summary>
    /// Edits to a path that was never opened are ignored; the change function runs under the lock
    /// against the current tracked text.
    /// </summary>
    public void Change(string path, Func<SourceText, SourceText> change) {
        lock (_gate)
            if (_open.TryGetValue(path, out var current))
                SetText(path, change(current));
    }

    /// <summary>Drops the tracked copy; the document falls back to whatever is on disk.</summary>
    public void Close(string path) {
        lock (_gate) {
            _open.Remove(path);
            // If the file no longer exists on disk, the project document keeps the last edited
            // text.
            if (_solution != null && File.Exists(path)) {
                var disk = SourceText.From(File.ReadAllText(path));
                foreach (var id in _solution.GetDocumentIdsWithFilePath(path))
                    _solution = _solution.WithDocumentText(id, disk);
            }
            foreach (var id in _loose.GetDocumentIdsWithFilePath(path))
                _loose = _loose.RemoveDocument(id);
        }
    }

    private void SetText(string path, SourceText text) {
        lock (_gate) {
            _open[path] = text;
            // Project documents take precedence over loose ones; with no solution loaded this is
            // empty and the loose project is used.
            var ids = _solution?.GetDocumentIdsWithFilePath(path) ?? ImmutableArray<DocumentId>.Empty;
            if (!ids.IsEmpty) {
                foreach (var id in ids)
                    _solution = _solution!.WithDocumentText(id, text);
                return;
            }
            var loose = _loose.GetDocumentIdsWithFilePath(path);
            if (!loose.IsEmpty) {
                // Only the first loose document is updated, since SetText adds at most one per
                // path.
                _loose = _loose.WithDocumentText(loose[0], text);
                return;
            }
            // The loose solution is built with exactly one project, so Single holds.
            var project = _loose.Projects.Single();
            _loose = _loose.AddDocument(DocumentId.CreateNewId(project.Id), Path.GetFileName(path), text, filePath: path);
        }
    }

    /// <summary>The document as the project sees it, or the loose copy.</summary>
    public Document? Find(string path) {
        lock (_gate) {
            // Returns the first matching document when several share the path.
            if (_solution?.GetDocumentIdsWithFilePath(path) is { IsEmpty: false } ids)
                return _solution.GetDocument(ids[0]);
            return _loose.GetDocumentIdsWithFilePath(path) is { IsEmpty: false } loose
                          ? _loose.GetDocument(loose[0]) : null;
        }
    }

    /// <summary>The paths of everything being edited.</summary>
    public IReadOnlyList<string> OpenPaths {
        // Returns a copy so that callers can enumerate it without holding the lock.
        get { lock (_gate) return [.. _open.Keys]; }
    }

    private static Solution CreateLooseSolution() {
        var workspace = new AdhocWorkspace();

        // If the runtime doesn't supply this list, the split yields nothing and loose files
        // compile with no references.
        var trusted = AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string ?? "";
        var refs = trusted.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => { var n = Path.GetFileName(p); return n.StartsWith("System.", StringComparison.Ordinal)
                                                      || n is "mscorlib.dll" or "netstandard.dll"
                                                      or "Microsoft.VisualBasic.dll" or "Microsoft.VisualBasic.Core.dll"; })
            .Select(p => MetadataReference.CreateFromFile(p));

        // Loose files are compiled as a console application with common namespaces imported
        // globally, so plain snippets resolve without Imports lines.
        var info = ProjectInfo.Create(
            ProjectId.CreateNewId(), VersionStamp.Create(), "Miscellaneous Files", "Miscellaneous", LanguageNames.VisualBasic,
            compilationOptions: new VisualBasicCompilationOptions(OutputKind.ConsoleApplication, scriptClassName: "Script",
                globalImports: GlobalImport.Parse("Microsoft.VisualBasic", "System", "System.Collections",
                                                  "System.Collections.Generic", "System.Diagnostics", "System.Linq",
                                                  "System.Xml.Linq", "System.Threading.Tasks")),
            parseOptions: new VisualBasicParseOptions(LanguageVersion.Latest),
            metadataReferences: refs);

        return workspace.AddProject(info).Solution;
    }

    /// <summary>
    /// Only the MSBuild workspace is disposed; the ad hoc workspace behind _loose is not kept.
    /// </summary>
    public void Dispose() => _msbuild?.Dispose();
}
