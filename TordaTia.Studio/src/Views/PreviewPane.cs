using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views;

/// <summary>
/// The document-specific preview tool: a live rendering of whichever open Markdown, HTML or SVG is the
/// active editor, drawn from the document as it stands rather than from a file on disk. Any other document
/// leaves the last preview where it is.
/// </summary>
internal sealed class PreviewPane : Border
{
    private readonly DocumentService _documents;
    private readonly TextBlock _empty;

    public PreviewPane(DocumentService documents)
    {
        _documents = documents;

        _empty = new TextBlock
        {
            Text = "Open a Markdown, HTML or SVG document to see it here.",
            Margin = new Thickness(12),
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.7
        };

        Child = _empty;

        documents.ActiveDocumentChanged += (_, _) => Follow();
        // Only the preview of the document that closed is replaced; a preview of another document
        // stays.
        documents.DocumentClosed += closed =>
        {
            if (Child is DocumentPreviewView preview && preview.Document == closed)
                Child = _empty;
        };

        Follow();
    }

    /// <summary>Brings the preview of the active document, when there is one, into this pane.</summary>
    private void Follow()
    {
        var document = _documents.Active;
        // A document with no file path, or one of a kind that can't be previewed, leaves the
        // current preview in place.
        if (document?.FilePath is not { } file ||
            DocumentPreview.KindOf(file) is not { } kind)
            return;

        // Coming back to the document already shown keeps its preview as it is.
        if (Child is DocumentPreviewView shown && shown.Document == document)
            return;

        // A new view for each document switch; the old one detaches and drops its handlers.
        Child = new DocumentPreviewView(document, kind, @file => _documents.OpenAsync(@file));
    }
}
