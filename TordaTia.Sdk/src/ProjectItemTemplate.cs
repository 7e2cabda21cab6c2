namespace TordaTia.Sdk;

/// <summary>
/// One entry of Add › New Item. Create writes the item and returns the file to open.
/// </summary>
public sealed record ProjectItemTemplate(
    string Name,
    string DefaultName,
    string Extension,
    Func<ProjectItemRequest, Task<string>> Create)
{
    /// <summary>The icon's name, or null for the plain file icon.</summary>
    public string? Icon { get; init; }
    /// <summary>Items with the same group are listed together.</summary>
    public string? Group { get; init; }
}
