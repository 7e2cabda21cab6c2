/*
 * Turns a folder holding a .jad descriptor into a project tree for Java ME MIDlet suites. CanLoad
 * and LoadAsync both find the descriptor with MidletProject.FindDescriptor, and LoadAsync then
 * loads the project, refreshes the language server through the shared toolkit, and builds the tree
 * with Node. The root node carries a MIDlets group (suites only) and a Device APIs folder.
 * Properties and the Form item template are offered only for nodes whose path is a .jad.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// A project system for a Java ME MIDlet suite: its descriptor, source and resources in one tree,
/// and runnable from there.
internal sealed class MidletProjectSystem : IProjectSystem
{
    private readonly JavaMeToolkit toolkit;

    public MidletProjectSystem(JavaMeToolkit toolkit) => this.toolkit = toolkit;

    public string Id => "javame";

    public string DisplayName => "Java ME (MIDlet project)";

    public bool CanLoad(string folder) => MidletProject.FindDescriptor(folder) is not null;

    /// A .jad under build output is left over from packaging; it doesn't make that folder a project.
    public bool IsProjectFile(string path) =>
        path.EndsWith(".jad", StringComparison.OrdinalIgnoreCase) && !MidletProject.IsInBuildOutput(path);

    public Task<ProjectNode> LoadAsync(string folder, CancellationToken cancellationToken = default)
    {
        // The null-forgiving operator assumes the folder already passed CanLoad, so a descriptor
        // is found.
        var project = MidletProject.Load(MidletProject.FindDescriptor(folder)!);
        try
        {
            // IO and access errors are swallowed so that a failed language-server update doesn't
            // stop the project from opening.
            toolkit.UpdateLanguageServer(project, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return Task.FromResult(Node(project));
    }

    /// Only a project node whose descriptor is an existing .jad has properties.
    public Task<IProjectProperties?> GetPropertiesAsync(ProjectNode project, CancellationToken cancellationToken = default)
    {
        // Folder or item nodes, and a .jad that no longer exists on disk, get no properties.
        var tree = project.Kind == ProjectNodeKind.Project && project.Path is { } path && path.EndsWith(".jad", StringComparison.OrdinalIgnoreCase) && File.Exists(path)
            ? new MidletProjectProperties(MidletProject.Load(path))
            : null;
        return Task.FromResult<IProjectProperties?>(tree);
    }

    public IReadOnlyList<ProjectItemTemplate> GetItemTemplates(ProjectNode project)
    {
        // The new form's location is resolved against the descriptor's directory, so a node
        // without a .jad path has nowhere to anchor it.
        if (project.Path is not { } descriptor || !descriptor.EndsWith(".jad", StringComparison.OrdinalIgnoreCase))
            return Array.Empty<ProjectItemTemplate>();
        return
        [
            new ProjectItemTemplate("MIDP Form", "Form", ".java", request =>
                Task.FromResult(MidletTemplates.CreateForm(Path.GetDirectoryName(descriptor)!, request.Directory, request.Name)))
            { Icon = "layout" }
        ];
    }

    internal static ProjectNode Node(MidletProject project)
    {
        var children = new List<ProjectNode>();
        // A library lists no MIDlets, so it gets no MIDlets group and the Device APIs folder is
        // its only child.
        if (!project.IsLibrary)
        {
            var midlets = new ProjectNode("MIDlets", ProjectNodeKind.DependencyGroup)
            {
                Children = [.. project.Midlets.Select(m => new ProjectNode(m.Name, ProjectNodeKind.MidletClass) { Detail = m.ClassName })],
                IsExpanded = true
            };
            children.Add(midlets);
        }

        // Hyphens become spaces for display, so a configuration written "CLDC-1.1" shows as "CLDC
        // 1.1". Optional APIs missing from MicroEmulator are marked as needing FreeJ2ME-Plus.
        var apis = new ProjectNode("Device APIs", ProjectNodeKind.Folder)
        {
            Children =
            [
                new ProjectNode(project.Configuration.Replace('-', ' '), ProjectNodeKind.Dependency) { Detail = "configuration" },
                new ProjectNode(project.Profile.Replace('-', ' '), ProjectNodeKind.Dependency) { Detail = "profile" },
                .. project.OptionalApis.Select(a => new ProjectNode(a.Name, ProjectNodeKind.Dependency) { Detail = a.OnMicroEmulator ? "optional" : "optional · FreeJ2ME-Plus" }),
                .. project.Libraries.Select(l => new ProjectNode(Path.GetFileName(l), ProjectNodeKind.Dependency) { Path = l, Detail = "lib" })
            ]
        };
        children.Add(apis);

        // The bin, dist and .settings folders are excluded from the content tree.
        return new ProjectNode(project.Name, ProjectNodeKind.Project)
        {
            Path = project.DescriptorPath,
            Detail = (project.IsLibrary ? "MIDlet library · " : "MIDlet suite · ") + project.Configuration + " / " + project.Profile,
            Children = children,
            ContentDirectory = project.Directory,
            ExcludedDirectories = [Path.Combine(project.Directory, "bin"), Path.Combine(project.Directory, "dist"), Path.Combine(project.Directory, ".settings")],
            IsExpanded = true,
            /// A library has no MIDlet to run, so it isn't marked runnable.
            IsRunnable = !project.IsLibrary
        };
    }
}
