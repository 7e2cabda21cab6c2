using Avalonia.Controls;

namespace TordaTia.Sdk;

/// <summary>A view that shows Markdown, kept up to date as the text changes.</summary>
public interface IMarkdownView
{
    /// <summary>
    /// Control is what goes into the layout. Setting Markdown updates what it shows.
    /// </summary>
    Control Control { get; }
    string Markdown { get; set; }
}
