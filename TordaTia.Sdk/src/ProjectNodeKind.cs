namespace TordaTia.Sdk;

public enum ProjectNodeKind
{
    /// <summary>
    /// Solution is 0, so an unset node kind reads as a solution.
    /// </summary>
    Solution,
    SolutionFolder,
    Project,
    Dependencies,
    /// <summary>A grouping folder inside the Dependencies node, such as "Packages" or a Kind named by the language.</summary>
    DependencyGroup,
    Dependency,
    Folder,
    File,
    /// <summary>The scripts a project system found in its project file.</summary>
    Scripts,
    Script,
    Package,
    Executable,
    MidletClass
}
