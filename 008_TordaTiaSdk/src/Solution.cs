namespace TordaTia.Sdk;

/// <summary>
/// One entry in the solution tree — folders nest, projects and files don't.
/// </summary>
public abstract record SolutionEntry(string Name);

/// <summary>
/// Children is a mutable list, so a folder can change after creation. Record equality compares that
/// list by reference.
/// </summary>
public sealed record SolutionFolderEntry(string Name, List<SolutionEntry> Children) : SolutionEntry(Name);
public sealed record SolutionProjectEntry(string Name, string Path) : SolutionEntry(Name);
public sealed record SolutionItemEntry(string Name, string Path) : SolutionEntry(Name);
