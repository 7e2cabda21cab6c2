using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>What an exported template says about itself: template.json beside its content folder.</summary>
internal sealed class UserTemplateInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>The New Project category it's listed under ("Android/Apps").</summary>
    public string Category { get; set; } = "";
    /// <summary>The name of the project it was made from; renamed to the new project's name on creation.</summary>
    public string SourceName { get; set; } = "";
    public ProjectTemplateIcon Icon { get; set; }
    public string? Badge { get; set; }
    /// <summary>The file opened after creation, relative to the template's content.</summary>
    public string? FileToOpen { get; set; }
}
