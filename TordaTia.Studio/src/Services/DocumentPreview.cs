/*
 * Turns Markdown, HTML or SVG file text into static preview pages. KindOf picks the preview kind
 * from the file extension. Page and ViewPage wrap converted Markdown in a stylesheet from
 * MarkdownCss, while Page returns HTML and SVG text sanitized but otherwise unchanged.
 * MarkdownToHtml converts text through the shared Markdig pipeline, replaces task-list checkboxes
 * with glyph spans, and then sanitizes the result. LocalPath resolves a link inside a page to a
 * full file path against a base directory.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Markdig;

namespace TordaTia.Studio.Services;

internal static partial class DocumentPreview
{
    // The advanced Markdown pipeline -- tables, task lists, autolinks, footnotes and friends.
    private static readonly MarkdownPipeline Pipeline =
        new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    /// <summary>Which preview a file supports, if any.</summary>
    public static PreviewKind? KindOf(string path)
    {
        // A null path is treated as empty, and the extension is lower-cased so ".MD" matches. A
        // name with no extension gives "" and falls to the default null.
        switch (Path.GetExtension(path ?? "").ToLowerInvariant())
        {
            case ".md": case ".markdown": case ".mdown": case ".mkd":
                return PreviewKind.Markdown;
            case ".xhtml": case ".htm": case ".html":
                return PreviewKind.Html;
            case ".svg":
                return PreviewKind.Svg;
            default:
                return null;
        }
    }

    /// <summary>
    /// Only Markdown gets a styled wrapper page; HTML and SVG text comes back as the sanitized
    /// source with no added styling.
    /// </summary>
    public static string Page(PreviewKind kind, string text, bool dark) =>
        kind == PreviewKind.Markdown ? $"<html><head><style>{MarkdownCss(dark)}</style></head><body>{MarkdownToHtml(text)}</body></html>" : Sanitize(text);

    /// <summary>The page a split preview shows: the same Markdown conversion with compact
    /// styling.</summary>
    public static string ViewPage(string markdown, bool dark) =>
        $"<html><head><style>{MarkdownCss(dark, compact: true)}</style></head><body>{MarkdownToHtml(markdown)}</body></html>";

    internal static string MarkdownToHtml(string markdown)
    {
        string html = Markdig.Markdown.ToHtml(markdown, Pipeline);
        // CheckedBox must run first, because UncheckedBox matches every checkbox input whether it
        // is checked or not. By the time UncheckedBox runs, the checked inputs are already spans,
        // so it only catches the unchecked ones.
        html = CheckedBox().Replace(html, "<span class=\"task\">\u2611</span>");
        html = UncheckedBox().Replace(html, "<span class=\"task\">\u2610</span>");
        // Drop the trailing newline left inside fenced code blocks.
        html = html.Replace("\n</code></pre>", "</code></pre>", StringComparison.Ordinal);
        // Sanitizing last also strips any raw HTML that Markdig passed through from the Markdown
        // source.
        return Sanitize(html);
    }

    internal static string Sanitize(string html)
    {
        // A generated preview is static on purpose: it is the *output* that might run a script,
        // not a way to run one.
        html = Script().Replace(html, "");
        // Removes frame, object, embed and applet elements together with their content, as well as
        // any base tag.
        html = Embedding().Replace(html, "");
        // Only the noscript tags themselves are removed, so their inner content stays in the page.
        html = NoScriptTag().Replace(html, "");
        // The lookbehind only matches inside an opening tag, skipping over quoted attribute
        // values, so "onclick=" in ordinary text is left alone. For example, <a href="x"
        // onclick="go()"> becomes <a href="x">.
        return EventAttribute().Replace(html, "");
    }

    /// <summary>The file a reference inside a page names, or null when it names somewhere outside
    /// a viewer-and-back navigation (somewhere else out on the web, or nothing legible at all).</summary>
    internal static string LocalPath(string reference, string baseDirectory)
    {
        if (Uri.TryCreate(reference, UriKind.Absolute, out var uri))
        {
            // A drive letter is a valid URI *scheme*, so it has to be told apart rather than
            // taken to be somewhere else out on the web.
            bool driveLetter = OperatingSystem.IsWindows() && reference.Length > 1 && reference[1] == ':';
            // A file: URI yields its local path, and any other absolute scheme, such as http,
            // yields null.
            if (!driveLetter) return uri.IsFile ? uri.LocalPath : null;
        }

        // A reference may carry a #fragment or a ?query; the file is the part before either.
        string file = reference.Split('#', '?')[0];
        // A pure in-page anchor such as "#top" leaves an empty file part, which gives null.
        if (file.Length == 0) return null;

        try
        {
            // For example, "img/my%20pic.png" with base C:\docs gives C:\docs\img\my pic.png.
            // GetFullPath collapses ".." segments, and Path.Combine returns a rooted reference
            // such as a drive path in place of the base.
            return Path.GetFullPath(Path.Combine(baseDirectory, WebUtility.UrlDecode(file).Replace('/', Path.DirectorySeparatorChar)));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path gives null instead of an exception.
            return null;
        }
    }

    /// <summary>The proportional and monospace font stacks for the platform.</summary>
    internal static (string Sans, string Mono) Fonts(bool mac) =>
        mac
            ? ("'Helvetica Neue', Arial, sans-serif", "Menlo, Monaco, monospace")
            : ("'Segoe UI', 'Helvetica Neue', Arial, sans-serif", "'Cascadia Mono', Consolas, Menlo, monospace");

    /// <summary>
    /// Builds the stylesheet from one palette per theme. The compact variant uses smaller fonts and
    /// margins, and it sets no body background and no img rule.
    /// </summary>
    private static string MarkdownCss(bool dark, bool compact = false)
    {
        // The font stacks follow the running OS rather than a parameter.
        var (sans, mono) = Fonts(OperatingSystem.IsMacOS());
        var (text, background, muted, border, surface, link) = dark
            ? ("#d4d4d4", "#1e1e1e", "#9d9d9d", "#3c3c3c", "#2a2a2a", "#4daafc")
            : ("#1f2328", "#ffffff", "#59636e", "#d1d9e0", "#f6f8fa", "#0969da");

        if (compact)
        {
            return string.Join("\r\n",
                $"body {{ font-family: {sans}; font-size: 10pt; line-height: 1.4; color: {text}; margin: 0; padding: 0; }}",
                "h1, h2, h3, h4, h5, h6 { margin-top: 10px; margin-bottom: 6px; font-weight: bold; line-height: 1.25; }",
                "h1 { font-size: 13pt; }",
                "h2 { font-size: 12pt; }",
                "h3 { font-size: 11pt; }",
                "h4, h5, h6 { font-size: 10pt; }",
                "p, ul, ol, blockquote, table, pre { margin-top: 0; margin-bottom: 8px; }",
                "ul, ol { padding-left: 20px; }",
                $"a {{ color: {link}; text-decoration: none; }}",
                $"code {{ font-family: {mono}; font-size: 9pt; background-color: {surface}; padding: 0 3px; }}",
                $"pre {{ font-family: {mono}; font-size: 9pt; background-color: {surface}; padding: 6px 8px; }}",
                $"pre code {{ padding: 0; background-color: {surface}; }}",
                $"blockquote {{ color: {muted}; border-left: 3px solid {border}; padding: 0 8px; margin-left: 0; }}",
                "table { border-collapse: collapse; }",
                $"th, td {{ border: 1px solid {border}; padding: 3px 8px; }}",
                $"th {{ font-weight: bold; background-color: {surface}; }}",
                $"hr {{ border: 0; border-top: 1px solid {border}; margin: 10px 0; }}",
                ".task { font-size: 11pt; }");
        }

        return string.Join("\r\n",
            $"body {{ font-family: {sans}; font-size: 11pt; line-height: 1.5; color: {text}; background-color: {background}; margin: 0; padding: 16px 28px; }}",
            "h1, h2, h3, h4, h5, h6 { margin-top: 18px; margin-bottom: 10px; font-weight: bold; line-height: 1.25; }",
            $"h1 {{ font-size: 20pt; padding-bottom: 4px; border-bottom: 1px solid {border}; }}",
            $"h2 {{ font-size: 16pt; padding-bottom: 4px; border-bottom: 1px solid {border}; }}",
            "h3 { font-size: 13pt; }",
            "h4 { font-size: 11pt; }",
            $"h5, h6 {{ font-size: 10pt; color: {muted}; }}",
            "p, ul, ol, blockquote, table, pre { margin-top: 0; margin-bottom: 12px; }",
            $"a {{ color: {link}; text-decoration: none; }}",
            $"code {{ font-family: {mono}; font-size: 10pt; background-color: {surface}; padding: 1px 4px; }}",
            $"pre {{ font-family: {mono}; font-size: 10pt; background-color: {surface}; padding: 12px; }}",
            $"pre code {{ padding: 0; background-color: {surface}; }}",
            $"blockquote {{ color: {muted}; border-left: 4px solid {border}; padding: 0 12px; margin-left: 0; }}",
            "table { border-collapse: collapse; }",
            $"th, td {{ border: 1px solid {border}; padding: 5px 12px; }}",
            $"th {{ font-weight: bold; background-color: {surface}; }}",
            $"hr {{ border: 0; border-top: 2px solid {border}; margin: 20px 0; }}",
            "img { border: 0; }",
            ".task { font-size: 12pt; }");
    }

    /// <summary>
    /// Matches any input tag with a "checked" word anywhere among its attributes.
    /// </summary>
    [GeneratedRegex("<input\\b[^>]*\\bchecked\\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex CheckedBox();

    [GeneratedRegex("<input\\b[^>]*type=\"checkbox\"[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex UncheckedBox();

    /// <summary>
    /// The first alternative lazily removes a whole element up to its first closing tag, and
    /// Singleline lets it span lines. The second alternative catches a self-closing or unclosed
    /// opening tag.
    /// </summary>
    [GeneratedRegex("<script\\b[^>]*>.*?</script\\s*>|<script\\b[^>]*/?>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Script();

    /// <summary>
    /// The \1 backreference makes the closing tag match the opening name. The closing part is
    /// optional, so a lone opening tag is still removed.
    /// </summary>
    [GeneratedRegex("<(iframe|frame|frameset|object|embed|applet)\\b[^>]*>(?:.*?</\\1\\s*>)?|<base\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Embedding();

    [GeneratedRegex("</?noscript\\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex NoScriptTag();

    [GeneratedRegex("(?<=<[a-z](?:[^<>\"']|\"[^\"]*\"|'[^']*')*)\\s+on[a-z]+\\s*=\\s*(?:\"[^\"]*\"|'[^']*'|[^\\s>]+)", RegexOptions.IgnoreCase)]
    private static partial Regex EventAttribute();
}
