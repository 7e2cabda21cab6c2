namespace TordaTia.Sdk;

/// <summary>
/// Reads one kind of project (Gradle, CMake, package.json…) into the tree Project Explorer shows.
/// Only loading is required; commands, item templates, properties and adding projects are optional.
/// </summary>
public interface IProjectSystem
{
    string Id { get; }
    string DisplayName { get; }

    /// <summary>Whether the folder holds a project this system reads.</summary>
    bool CanLoad(string folder);
    /// <summary>Whether a file is one of this system's project files.</summary>
    bool IsProjectFile(string path);
    Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken);

    /// <summary>Raised with the folder whose tree changed, so the host loads it again.</summary>
    event Action<string>? TreeChanged { add { } remove { } }

    /// <summary>The context menu commands a node offers. None by default.</summary>
    IReadOnlyList<ProjectCommand> GetCommands(ProjectNode node) => [];

    /// <summary>The project file extensions Add › Existing Project offers for a solution. None by default.</summary>
    IReadOnlyList<string> GetAddableProjectExtensions(ProjectNode? solution) => [];

    /// <summary>Wires a project file into the solution; false when it wasn't added.</summary>
    Task<bool> AddProjectAsync(ProjectNode solution, string projectFile, IOutputPane output, CancellationToken cancellationToken)
        => Task.FromResult(false);

    /// <summary>What Add › New Item offers in a project. None by default.</summary>
    IReadOnlyList<ProjectItemTemplate> GetItemTemplates(ProjectNode project) => [];

    /// <summary>The node's properties for the Properties window, or null when it has none.</summary>
    Task<IProjectProperties?> GetPropertiesAsync(ProjectNode project, CancellationToken cancellationToken)
        => Task.FromResult<IProjectProperties?>(null);
}
