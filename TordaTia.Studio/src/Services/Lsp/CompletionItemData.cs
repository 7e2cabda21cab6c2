/*
 * Adapts one LspCompletionItem to the AvaloniaEdit completion list. Text feeds the list's
 * matching, Content builds the row (a colored one-letter kind badge beside the label), and
 * Description builds the side panel from the item's detail and documentation. On acceptance,
 * Complete replaces text from the typed segment's start, or the server edit's earlier start, to
 * the segment's end with InsertText. Content and Description create new controls on every read.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using System;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>One completion item: kind badge, label, and the signature and
/// documentation shown beside the list.</summary>
internal sealed class CompletionItemData : ICompletionData
{
    private readonly TextDocument _document;

    public CompletionItemData(LspCompletionItem item, TextDocument document)
    {
        _document = document;
        Item = item;
    }

    public LspCompletionItem Item { get; set; }

    public bool IsResolved { get; set; }

    public Avalonia.Media.IImage? Image => null;

    /// <summary>
    /// The filter text, not the label, is what typed characters are matched against; what gets
    /// inserted comes from InsertText in Complete.
    /// </summary>
    public string Text => Item.FilterText;

    public object Content => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        Children =
        {
            new Border
            {
                // A fixed width keeps every badge the same size, so the labels line up whatever
                // letter the badge shows.
                Width = 18,
                Background = KindBrush(Item.Kind),
                CornerRadius = new CornerRadius(3),
                Child = new TextBlock
                {
                    Text = KindLetter(Item.Kind),
                    FontSize = 10,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
            new TextBlock { Text = Item.Label },
        },
    };

    public object? Description
    {
        get
        {
            var detail = Item.Detail;
            var documentation = Item.Documentation;
            // Nothing to show returns null rather than an empty panel.
            if (string.IsNullOrWhiteSpace(detail) && documentation is null)
            {
                return null;
            }

            var panel = new StackPanel { Spacing = 6, MaxWidth = 520 };
            // Detail is rendered in the editor font, since it usually reads as code.
            if (!string.IsNullOrWhiteSpace(detail))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = detail,
                    TextWrapping = TextWrapping.Wrap,
                    FontFamily = EditorDocument.EditorFont,
                    FontSize = 12,
                });
            }

            // Documentation identical to the detail is skipped so the same text is not shown
            // twice.
            if (documentation is not null && documentation != detail)
            {
                panel.Children.Add(new TextBlock { Text = documentation, TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            }

            return panel;
        }
    }

    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        var start = completionSegment.Offset;

        // The server's own replaced range may start before what the user
        // typed: honor it.
        if (Item.EditRange is { } edit)
        {
            // Math.Min only ever widens the replacement backwards. Example: typed segment 10..13,
            // server edit starting at offset 8 gives start 8, so five characters (8..13) are
            // replaced. An edit starting at 11 leaves start at 10.
            start = Math.Min(start, Lsp.OffsetOf(_document, edit.Start));
        }

        textArea.Document.Replace(start, completionSegment.EndOffset - start, Item.InsertText);
    }

    /// <summary>
    /// Kinds not listed show "·". Snippet (15) and Struct (22) share "S" and differ only by badge
    /// color.
    /// </summary>
    private static string KindLetter(int kind) => kind switch
    {
        2 or 3 or 4 => "M", // Method, Function, Constructor
        5 => "F", // Field
        6 => "V", // Variable
        7 => "C", // Class
        8 => "I", // Interface
        9 => "N", // Module
        10 => "P", // Property
        13 => "E", // Enum
        14 => "K", // Keyword
        15 => "S", // Snippet
        20 => "e", // EnumMember
        21 => "c", // Constant
        22 => "S", // Struct
        23 => "v", // Event
        25 => "T", // TypeParameter
        _ => "·",
    };

    /// <summary>
    /// Several kinds share one color. Unlisted kinds, including 9 and 15, fall to the last brush.
    /// Each call creates a new brush.
    /// </summary>
    private static IBrush KindBrush(int kind) => kind switch
    {
        2 or 3 or 4 => new SolidColorBrush(Color.Parse("#7E57C2")),
        5 or 6 or 21 => new SolidColorBrush(Color.Parse("#0288D1")),
        7 or 8 or 22 or 25 => new SolidColorBrush(Color.Parse("#E07A00")),
        10 or 23 => new SolidColorBrush(Color.Parse("#558B2F")),
        13 or 20 => new SolidColorBrush(Color.Parse("#C62828")),
        14 => new SolidColorBrush(Color.Parse("#546E7A")),
        _ => new SolidColorBrush(Color.Parse("#78909C")),
    };
}
