namespace TordaTia.Sdk;

/// <summary>
/// One node of a loaded project tree. The properties are settable, so a project system can fill a
/// node in after making it.
/// </summary>
public sealed class ProjectNode(string Name, ProjectNodeKind Kind)
{
    public string Name { get; } = Name;
    public ProjectNodeKind Kind { get; } = Kind;
    /// <summary>The file or folder the node stands for; null for a logical node.</summary>
    public string? Path { get; set; }
    /// <summary>Shown greyed beside the name (a version, a specifier…).</summary>
    public string? Detail { get; set; }
    /// <summary>A folder whose files are listed under the node, besides its Children.</summary>
    public string? ContentDirectory { get; set; }
    /// <summary>Folders under ContentDirectory left out of the listing.</summary>
    public IReadOnlyList<string> ExcludedDirectories { get; set; } = [];
    public IReadOnlyList<ProjectNode> Children { get; set; } = [];
    public bool IsExpanded { get; set; }
    /// <summary>Whether the node can be set as the startup project and run.</summary>
    public bool IsRunnable { get; set; }
    /// <summary>The build configurations the project offers; empty when it has none to choose.</summary>
    public IReadOnlyList<string> Configurations { get; set; } = [];
}
