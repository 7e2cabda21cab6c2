namespace TordaTia.Studio.Views;

/// <summary>What the New Project dialog remembers between uses (kept in the settings).</summary>
public sealed class NewProjectChoices
{
    /// <summary>The template picked last.</summary>
    public string? TemplateId { get; set; }
    /// <summary>The folder new projects went into last; empty for the default.</summary>
    public string? Location { get; set; }
    public bool CreateSolutionDirectory { get; set; } = true;
    public bool SmallIcons { get; set; }
}
