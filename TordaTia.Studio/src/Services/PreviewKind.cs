namespace TordaTia.Studio.Services;

/// <summary>The kinds of document the preview can draw.</summary>
internal enum PreviewKind
{
    Markdown,
    Html,
    Svg,
}
