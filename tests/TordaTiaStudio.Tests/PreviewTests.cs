/*
 * Checks the live preview of Markdown, HTML and SVG files. Show writes the text to a temp file,
 * wraps it in an EditorDocument, picks the preview kind from the extension and shows a
 * DocumentPreviewView in a window so its controls are built. PageOf then reads the HTML given to
 * the view's single HtmlLabel. Kind detection, Markdown conversion and link resolution are static
 * and are tested without a window.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using TheArtOfDev.HtmlRenderer.Avalonia;
using TordaTia.Core;
using TordaTia.Studio.Services;
using TordaTia.Studio.Views;
using Xunit;

namespace TordaTia.Studio.Tests;

public sealed class PreviewTests
{
    /// <summary>A preview of a file written with <paramref name="text"/>, shown in a window.</summary>
    private static DocumentPreviewView Show(string name, string text)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("studio-preview").FullName, name);
        File.WriteAllText(path, text);
        var document = new EditorDocument(path, "", text, new UTF8Encoding(false), new EditorSettings(), new SyntaxHighlighting());
        // A file with no preview kind fails here at once rather than later inside the view.
        var kind = DocumentPreview.KindOf(path) ?? throw new InvalidOperationException($"{name} has no preview.");
        var view = new DocumentPreviewView(document, kind, _ => Task.CompletedTask);
        new Window { Content = view }.Show();
        return view;
    }

    private static string PageOf(DocumentPreviewView view) =>
        view.GetLogicalDescendants().OfType<HtmlLabel>().Single().Text ?? "";

    [AvaloniaFact]
    public void MarkdownIsPreviewedAsItsHtmlPage()
    {
        // The heading gets an id from its text, the checked item a checkbox span and the table a
        // table element, and the page starts with its own stylesheet.
        var page = PageOf(Show("README.md", "# Title\n\n- [x] done\n\n| a | b |\n|---|---|\n| 1 | 2 |\n"));
        Assert.Contains("<h1 id=\"title\">Title</h1>", page);
        Assert.Contains("<span class=\"task\">\u2611</span>", page);
        Assert.Contains("<table>", page);
        Assert.StartsWith("<html><head><style>", page);
    }

    [AvaloniaFact]
    public void HtmlIsPreviewedWithoutScriptsOrHandlers()
    {
        var page = PageOf(Show("page.html", "<p onclick=\"steal()\">Hi</p><script>alert(1)</script><iframe src=\"x\"></iframe>"));
        // The handler attribute, the script and the iframe are all removed, leaving only the
        // paragraph.
        Assert.Equal("<p>Hi</p>", page);
    }

    /// <summary>
    /// Prose such as "set online = 5" must survive the removal of handler attributes.
    /// </summary>
    [Fact]
    public void MarkdownKeepsProseThatReadsLikeAHandler() =>
        Assert.Contains("set online = 5 to", DocumentPreview.MarkdownToHtml("Then set online = 5 to go live."));

    [AvaloniaFact]
    public void SvgIsPreviewedAsAPicture()
    {
        var view = Show("logo.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\"><rect width=\"10\" height=\"10\" fill=\"red\"/></svg>");
        var picture = view.GetLogicalDescendants().OfType<Avalonia.Svg.Skia.Svg>().Single();
        Assert.NotNull(picture.SvgSource);
        Assert.True(picture.IsVisible);
        // An SVG is shown by the picture control, with no HTML label.
        Assert.Empty(view.GetLogicalDescendants().OfType<HtmlLabel>());
    }

    [AvaloniaFact]
    public void HalfWrittenSvgShowsWhatIsWrong()
    {
        var view = Show("broken.svg", "<svg xmlns=\"http://www.w3.org/2000/svg\"><rect");
        // An SVG that can't be parsed hides the picture and shows a visible error text instead.
        Assert.False(view.GetLogicalDescendants().OfType<Avalonia.Svg.Skia.Svg>().Single().IsVisible);
        Assert.Contains(view.GetLogicalDescendants().OfType<TextBlock>(), t => t.IsVisible && t.Text!.StartsWith("This SVG can't be shown"));
    }

    /// <summary>
    /// The extension is matched regardless of case; unknown or missing extensions have no preview.
    /// </summary>
    [Theory]
    [InlineData("a.MD", "Markdown")]
    [InlineData("a.markdown", "Markdown")]
    [InlineData("a.htm", "Html")]
    [InlineData("a.xhtml", "Html")]
    [InlineData("a.svg", "Svg")]
    [InlineData("a.txt", null)]
    [InlineData("Makefile", null)]
    public void KindFollowsTheExtension(string path, string? kind) => Assert.Equal(kind, DocumentPreview.KindOf(path)?.ToString());

    /// <summary>
    /// Relative references resolve in the document's folder, with %20 decoded and the fragment
    /// dropped. A file URI gives its path, while web links and same-page anchors give null.
    /// </summary>
    [Theory]
    [InlineData("img/a%20b.png", "/docs/img/a b.png")]
    [InlineData("other.md#part", "/docs/other.md")]
    [InlineData("file:///etc/x.svg", "/etc/x.svg")]
    [InlineData("https://example.org/x.png", null)]
    [InlineData("#top", null)]
    public void LinksResolveBesideTheDocument(string reference, string? path) =>
        Assert.Equal(path, DocumentPreview.LocalPath(reference, "/docs"));
}
