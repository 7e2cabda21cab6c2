namespace TordaTia.Sdk;

/// <summary>What Add › New Item hands a template: the name typed, the folder, and the project.</summary>
public sealed record ProjectItemRequest(string Name, string Directory, ProjectNode Project);
