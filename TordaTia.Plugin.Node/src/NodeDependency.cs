namespace TordaTia.Plugin.Node;

/// <summary>
/// One package a project declares, as it's written in its package.json: the package's name, the
/// version range it's asked for (or a git/file/workspace reference otherwise), and the group it's
/// declared in - <c>dependencies</c>, <c>devDependencies</c> or <c>optionalDependencies</c>.
/// </summary>
internal sealed record NodeDependency(string Name, string Specifier, string Kind);
