using System.Text.Json;
using System.Text.RegularExpressions;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// What Build and Run act on: the configuration, the startup project (null: whatever the active file
/// belongs to), the target framework and each program's run settings. The choices come from the loaded
/// projects and are kept per folder in the settings, so reopening a folder brings them back.
/// </summary>
internal sealed partial class BuildTargets
{
    private const string ConfigurationKey = "configuration";
    private const string StartupKey = "startupProject";
    private const string FrameworkKey = "targetFramework";
    private const string RunKey = "run:";

    private static readonly StringComparison PathComparison =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private readonly ProjectService _projects;
    private readonly SettingsStore _settings;
    private string _key = "";

    public BuildTargets(ProjectService projects, SettingsStore settings)
    {
        _projects = projects;
        _settings = settings;
        projects.Changed += () => Changed?.Invoke();
    }

    /// <summary>Raised when a choice or the projects behind them change.</summary>
    public event Action? Changed;

    /// <summary>The open folder, or null.</summary>
    public string? Root { get; private set; }

    /// <summary>Points the choices at a folder's saved ones.</summary>
    public void SetRoot(string? root)
    {
        Root = root;
        _key = root is null ? "" : Path.GetFullPath(root);
        Changed?.Invoke();
    }

    private Dictionary<string, string>? Saved => Root is null ? null : _settings.Current.BuildTargets.GetValueOrDefault(_key);

    private void Save(string name, string? value)
    {
        if (Root is null) return;
        if (!_settings.Current.BuildTargets.TryGetValue(_key, out var saved))
            _settings.Current.BuildTargets[_key] = saved = [];
        if (value is null) saved.Remove(name);
        else saved[name] = value;
        if (saved.Count == 0) _settings.Current.BuildTargets.Remove(_key);
        _settings.Save();
        Changed?.Invoke();
    }

    private IEnumerable<ProjectNode> Nodes()
    {
        if (_projects.Tree is not { } tree) yield break;
        var pending = new Stack<ProjectNode>([tree]);
        while (pending.TryPop(out var node))
        {
            yield return node;
            foreach (var child in node.Children.Reverse()) pending.Push(child);
        }
    }

    /// <summary>Every configuration the loaded projects offer, in the order first met.</summary>
    public IReadOnlyList<string> Configurations => [.. Nodes().SelectMany(n => n.Configurations).Distinct()];

    /// <summary>The chosen configuration while the projects still offer it, else their first; null when they offer none.</summary>
    public string? Configuration
    {
        get
        {
            var configurations = Configurations;
            return Saved?.GetValueOrDefault(ConfigurationKey) is { } chosen && configurations.Contains(chosen)
                ? chosen
                : configurations.FirstOrDefault();
        }
    }

    public void SetConfiguration(string configuration) => Save(ConfigurationKey, configuration);

    /// <summary>The projects that can be run, by name and project file.</summary>
    public IReadOnlyList<(string Name, string Path)> RunnableProjects =>
        [.. Nodes().Where(n => n.IsRunnable && n.Path is not null).Select(n => (n.Name, n.Path!))];

    /// <summary>The project Run starts; null for the one the active file belongs to.</summary>
    public string? StartupProject => Saved?.GetValueOrDefault(StartupKey) is { } chosen
        && RunnableProjects.Any(p => string.Equals(p.Path, chosen, PathComparison)) ? chosen : null;

    public void SetStartupProject(string? project) => Save(StartupKey, project);

    /// <summary>Whether a path is the startup project; null asks about the automatic choice.</summary>
    public bool IsStartupProject(string? path) => string.Equals(path, StartupProject, PathComparison);

    /// <summary>The frameworks the startup project's file declares; empty when it declares none or there's no startup project.</summary>
    public IReadOnlyList<string> TargetFrameworks
    {
        get
        {
            if (StartupProject is not { } project || !File.Exists(project)) return [];
            try
            {
                return [.. TargetFrameworkElement().Matches(File.ReadAllText(project))
                    .SelectMany(m => m.Groups[1].Value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    .Where(f => !f.StartsWith("$(", StringComparison.Ordinal))
                    .Distinct()];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return [];
            }
        }
    }

    /// <summary>The chosen framework while the startup project declares it; null leaves it to the build provider.</summary>
    public string? TargetFramework => Saved?.GetValueOrDefault(FrameworkKey) is { } chosen && TargetFrameworks.Contains(chosen) ? chosen : null;

    public void SetTargetFramework(string framework) => Save(FrameworkKey, framework);

    /// <summary>A program's stored run settings; null for the active file's rule. Null when none are stored.</summary>
    public RunConfiguration? GetRunConfiguration(string? project)
    {
        if (Saved?.GetValueOrDefault(RunKey + (project ?? "")) is not { } json) return null;
        try { return JsonSerializer.Deserialize<RunConfiguration>(json); }
        catch (JsonException) { return null; }
    }

    public void SetRunConfiguration(string? project, RunConfiguration configuration) =>
        Save(RunKey + (project ?? ""), JsonSerializer.Serialize(configuration));

    /// <summary>How Run starts the startup project (or, with none, whatever the active file runs), as the build providers take it.</summary>
    public RunSettings RunSettings
    {
        get
        {
            if (GetRunConfiguration(StartupProject) is not { } run) return RunSettings.Empty;
            return new RunSettings
            {
                Arguments = run.Arguments,
                // A relative directory is relative to the open folder.
                WorkingDirectory = run.WorkingDirectory.Length == 0 || Root is null ? null : Path.GetFullPath(Path.Combine(Root, run.WorkingDirectory)),
                Environment = run.Environment,
                ContextPath = run.ContextPath.Length == 0 ? null : run.ContextPath,
            };
        }
    }

    [GeneratedRegex("<TargetFrameworks?\\b[^>]*>([^<]+)</TargetFrameworks?>")]
    private static partial Regex TargetFrameworkElement();
}
