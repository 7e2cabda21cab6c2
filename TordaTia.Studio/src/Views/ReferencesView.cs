/*
 * Lists reference locations for a symbol and jumps to one on double-click. Show sorts the
 * locations by path, line and column, captures a trimmed preview of each source line, and writes a
 * count summary. Rows show paths relative to the workspace root when they lie under it. LSP
 * positions are zero-based and are shown and navigated as one-based.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Lsp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TordaTia.Studio.Views;

internal sealed class ReferencesView : DockPanel
{
    private readonly Func<string?> _workspaceRoot;
    private readonly Func<string, int, int, Task> _navigate;
    private readonly Func<string, int, string?> _lineText;
    private readonly ListBox _list = new();
    private readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center, Text = "Use Find All References (Shift+F12) on a symbol." };

    public ReferencesView(Func<string?> workspaceRoot, Func<string, int, int, Task> navigate, Func<string, int, string?> lineText)
    {
        _workspaceRoot = workspaceRoot;
        _navigate = navigate;
        _lineText = lineText;
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(8, 4) };
        header.Children.Add(_summary);
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        Children.Add(header);
        _list.ItemTemplate = new FuncDataTemplate<Entry?>((entry, _) => entry is null ? new Panel() : CreateRow(entry));
        _list.DoubleTapped += async (_, _) =>
        {
            if (_list.SelectedItem is Entry entry)
                await _navigate(entry.Location.Path, entry.Location.Range.Start.Line + 1, entry.Location.Range.Start.Character + 1);
        };
        Children.Add(_list);
    }

    public void Show(string symbol, IReadOnlyList<LspLocation> locations)
    {
        // Previews are read once here; a null line text gives an empty preview.
        var entries = locations.OrderBy(l => l.Path, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.Range.Start.Line).ThenBy(l => l.Range.Start.Character)
            .Select(l => new Entry(l, _lineText(l.Path, l.Range.Start.Line)?.Trim() ?? "")).ToList();
        _list.ItemsSource = entries;
        // Paths differing only in case count as one file.
        var fileCount = locations.Select(l => l.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Pluralizes both counts, e.g. "1 reference to 'x' in 1 file" or "3 references to 'x' in 2
        // files".
        _summary.Text = entries.Count == 0 ? $"No references to '{symbol}'." : $"{entries.Count} reference{(entries.Count == 1 ? "" : "s")} to '{symbol}' in {fileCount} file{(fileCount == 1 ? "" : "s")}";
    }

    private Control CreateRow(Entry entry)
    {
        var loc = entry.Location;
        // The root is read for each row, so the labels reflect the workspace current when the row
        // is built.
        var root = _workspaceRoot();
        // Paths outside the root are shown in full.
        var label = root is not null && loc.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? Path.GetRelativePath(root, loc.Path) : loc.Path;
        var grid = new Grid { ColumnDefinitions = new("Auto,*") };
        var where = new TextBlock { Text = $"{label}({loc.Range.Start.Line + 1},{loc.Range.Start.Character + 1})", Opacity = .7, Margin = new(0, 0, 16, 0) };
        var preview = new TextBlock { Text = entry.Preview, FontFamily = EditorDocument.EditorFont, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        Grid.SetColumn(preview, 1);
        grid.Children.AddRange(new Control[] { where, preview });
        return grid;
    }

    /// <summary>
    /// Pairs a location with the preview text captured when Show ran.
    /// </summary>
    private sealed record Entry(LspLocation Location, string Preview);
}
