namespace TordaTia.Sdk;

/// <summary>A context menu command a project system offers on a node.</summary>
public sealed record ProjectCommand(string Title, Func<Task> Execute);
