using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// The open folder's projects: the project system that claims the folder (the first registered one whose
/// CanLoad says yes) and the tree it loads, for Project Explorer's solution view, the build targets and the
/// solution commands. Loading runs in the background; <see cref="Changed"/> says when the tree or the status
/// line changed.
/// </summary>
internal sealed class ProjectService
{
    private readonly ProjectSystemRegistry _registry;
    /// <summary>Where Changed is raised; the UI thread when the service is made on it.</summary>
    private readonly SynchronizationContext? _context;
    private CancellationTokenSource? _loading;
    private string? _root;

    /// <param name="registry">The project systems plugins registered.</param>
    /// <param name="context">Where <see cref="Changed"/> is raised; null takes the one current now.</param>
    public ProjectService(ProjectSystemRegistry registry, SynchronizationContext? context)
    {
        _registry = registry;
        _context = context ?? SynchronizationContext.Current;
    }

    /// <summary>The project system the open folder is loaded with, or null when none claims it.</summary>
    public IProjectSystem? System { get; private set; }

    /// <summary>The loaded tree (a solution or a project at its root); null while loading or when there is none.</summary>
    public ProjectNode? Tree { get; private set; }

    /// <summary>A line about loading for the explorer ("Loading…", a failure); null when there's nothing to say.</summary>
    public string? Status { get; private set; }

    /// <summary>The folder that was opened.</summary>
    public string? Root => _root;

    public event Action? Changed;

    /// <summary>Loads a folder with the system that claims it; null closes the projects.</summary>
    public void Open(string? root)
    {
        if (System is { } previous) previous.TreeChanged -= OnTreeChanged;
        _root = root;
        System = root is null ? null : _registry.FindFor(root);
        if (System is { } system) system.TreeChanged += OnTreeChanged;
        Reload();
    }

    /// <summary>Loads the open folder again with the same system.</summary>
    public void Reload()
    {
        _loading?.Cancel();
        _loading = null;
        if (_root is not { } root || System is not { } system)
        {
            Tree = null;
            Status = null;
            Raise();
            return;
        }
        var loading = _loading = new CancellationTokenSource();
        Status = "Loading " + system.DisplayName + " projects…";
        Raise();
        _ = LoadAsync(system, root, loading);
    }

    private async Task LoadAsync(IProjectSystem system, string root, CancellationTokenSource loading)
    {
        ProjectNode? tree = null;
        string? status = null;
        try
        {
            tree = await Task.Run(() => system.LoadAsync(root, loading.Token), loading.Token);
        }
        catch (OperationCanceledException) when (loading.IsCancellationRequested)
        {
            return; // a newer load took over
        }
        catch (Exception ex)
        {
            Log.Write($"{system.DisplayName} couldn't load {root}: {ex}");
            status = system.DisplayName + " couldn't load the projects: " + ex.Message;
        }
        Post(() =>
        {
            if (loading.IsCancellationRequested) return;
            Tree = tree;
            Status = status;
            Changed?.Invoke();
        });
    }

    /// <summary>A project system says its files changed: load again, if it's about the open folder.</summary>
    private void OnTreeChanged(string folder)
    {
        if (_root is { } root && string.Equals(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar),
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
            Post(Reload);
    }

    private void Raise() => Changed?.Invoke();

    private void Post(Action action)
    {
        if (_context is null || _context == SynchronizationContext.Current) action();
        else _context.Post(_ => action(), null);
    }
}
