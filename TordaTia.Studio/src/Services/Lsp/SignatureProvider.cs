/*
 * Presents one signature help result to the AvaloniaEdit overload popup as a provider with a
 * single overload. Update builds a header that splits the label into three runs around the active
 * parameter, plus an optional documentation block. It then raises PropertyChanged for both so a
 * bound popup redraws. Before the first Update, both values are null.
 */
using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit.CodeCompletion;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>One call signature rendered as a single overload, with the
/// active parameter in bold.</summary>
internal sealed class SignatureProvider : IOverloadProvider, INotifyPropertyChanged
{
    // The active parameter's color.
    private static readonly IBrush ActiveParameterBrush = new SolidColorBrush(Color.Parse("#1F6FD1"));

    private object? _header;
    private object? _content;

    public event PropertyChangedEventHandler? PropertyChanged;

    public int SelectedIndex { get; set; }

    public int Count => 1;

    public string? CurrentIndexText => null;

    public object? CurrentHeader => _header;

    public object? CurrentContent => _content;

    public void Update(LspSignatureHelp help)
    {
        var label = help.Label;
        // Clamping keeps the slices below in range. Example: a label of length 15 with ActiveStart
        // 20 and ActiveLength 3 gives start 15 and length 0, so the bold run is empty instead of
        // throwing.
        var start = Math.Clamp(help.ActiveStart, 0, label.Length);
        var length = Math.Clamp(help.ActiveLength, 0, label.Length - start);

        _header = new TextBlock
        {
            FontFamily = EditorDocument.EditorFont,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 700,
            Inlines = new InlineCollection
            {
                new Run(label[..start]),
                new Run(label[start..(start + length)]) { FontWeight = FontWeight.Bold, Foreground = ActiveParameterBrush },
                new Run(label[(start + length)..]),
            },
        };

        // Without documentation the content is null, and only the header shows.
        _content = help.Documentation is { } doc
            ? new TextBlock { Text = doc, TextWrapping = TextWrapping.Wrap, MaxWidth = 700, FontSize = 12, Opacity = 0.8 }
            : null;

        // Both notifications are needed because Update replaces both objects.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentHeader)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentContent)));
    }
}
