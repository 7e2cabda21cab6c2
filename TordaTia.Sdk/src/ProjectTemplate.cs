namespace TordaTia.Sdk;

/// <summary>
/// One entry of the New Project dialog. Create makes the project from the developer's choices and
/// writes its progress to the output pane.
/// </summary>
public sealed record ProjectTemplate(
    string Id,
    string Name,
    string Category,
    Func<ProjectTemplateRequest, IOutputPane, CancellationToken, Task<ProjectTemplateResult>> Create)
{
    public string Description { get; set; } = "";
    public ProjectTemplateIcon Icon { get; set; }
    /// <summary>Short language text drawn on the icon's corner ("C#", "js"), or null for none.</summary>
    public string? Badge { get; set; }
    /// <summary>The name the dialog suggests, numbered when taken.</summary>
    public string DefaultName { get; set; } = "Project";
    /// <summary>Lower comes first within a category.</summary>
    public int Order { get; set; }
    /// <summary>Whether the project goes into a solution, so the dialog asks for one.</summary>
    public bool UsesSolution { get; set; }
}
