/*
 * Shows one list of the problems reported by the language servers and by the last build, with
 * error, warning and message counts above it. Change events from either source go through
 * QueueRefresh, which posts a single Refresh to the UI thread. Refresh rebuilds the list through
 * Merge and recounts the severities. Rows are built on demand by CreateRow. Double-tapping a row
 * hands its file and 1-based position to the navigate callback.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using TordaTia.Studio.Services.Lsp;

namespace TordaTia.Studio.Views;

/// <summary>All diagnostics across open files and the last build, double-tap to jump.</summary>
internal sealed class ErrorListView : DockPanel
{
    /// <summary>
    /// Path can be null, since Merge fills it from a nullable path; FromBuild only changes the
    /// row's tooltip.
    /// </summary>
    internal sealed record Entry(string Path, LspDiagnostic Diagnostic, bool FromBuild);

    private readonly LanguageServerManager _servers;
    private readonly Services.BuildProblems _build;
    private readonly Func<string> _workspaceRoot;
    /// <summary>
    /// Receives a file path plus a 1-based line and column, converted from the zero-based LSP
    /// positions in the double-tap handler.
    /// </summary>
    private readonly Func<string, int, int, Task> _navigate;
    private readonly ListBox _list = new();
    private readonly TextBlock _errors = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _warnings = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _messages = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Set while a refresh is posted but hasn't run, so a burst of change events produces only one
    /// Refresh.
    /// </summary>
    private bool _refreshQueued;

    public ErrorListView(LanguageServerManager servers, Services.BuildProblems build, Func<string> workspaceRoot, Func<string, int, int, Task> navigate)
    {
        _servers = servers;
        _build = build;
        _workspaceRoot = workspaceRoot;
        _navigate = navigate;
        var filters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(8, 4), Spacing = 5 };
        filters.Children.Add(MenuIcons.For("error")); filters.Children.Add(_errors);
        filters.Children.Add(Gap()); filters.Children.Add(MenuIcons.For("warning")); filters.Children.Add(_warnings);
        filters.Children.Add(Gap()); filters.Children.Add(MenuIcons.For("info")); filters.Children.Add(_messages);
        DockPanel.SetDock(filters, Avalonia.Controls.Dock.Top);
        Children.Add(filters);
        // A null item gets an empty Panel instead of a row.
        _list.ItemTemplate = new FuncDataTemplate<Entry>((entry, _) => entry is null ? new Panel() : CreateRow(entry));
        _list.DoubleTapped += async (_, _) =>
        {
            if (_list.SelectedItem is Entry item && item.Path is { } path && File.Exists(path))
                await _navigate(path, item.Diagnostic.Range.Start.Line + 1, item.Diagnostic.Range.Start.Character + 1);
        };
        Children.Add(_list);
        // Both sources go through QueueRefresh, so every later rebuild runs on the UI thread at
        // background priority.
        servers.DiagnosticsChanged += _ => QueueRefresh();
        build.Changed += QueueRefresh;
        // The first fill runs directly, so the list and counts are populated by the time
        // construction ends.
        Refresh();
    }

    private static Control Gap() => new Border { Width = 16 };

    /// <summary>
    /// Live (LSP) and build problems merged: hints are left out, and a build
    /// problem that a live one already reports is dropped; the remaining build
    /// problems are tagged so the list can say where they came from.
    /// </summary>
    internal static List<Entry> Merge(IEnumerable<(string? Path, LspDiagnostic Diagnostic)> diagnostics, IEnumerable<Sdk.BuildProblem> problems)
    {
        // Only live hints are dropped; ToDiagnostic never yields Hint, so build problems always
        // pass this filter.
        var live = diagnostics.Where(d => d.Diagnostic.Severity != DiagnosticSeverity.Hint)
                              .Select(d => new Entry(d.Path, d.Diagnostic, false)).ToList();
        // The filter is lazy and tests each build entry against the whole materialized live list.
        var fromBuild = problems.Select(p => new Entry(p.Path, ToDiagnostic(p), true))
                                .Where(b => !live.Any(l => SameProblem(l, b)));
        // Sorts by the severity's enum order, then by path ignoring case (null paths sort as ""),
        // then by start line.
        return live.Concat(fromBuild)
            .OrderBy(e => e.Diagnostic.Severity).ThenBy(e => e.Path ?? "", StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.Diagnostic.Range.Start.Line).ToList();
    }

    private static LspDiagnostic ToDiagnostic(Sdk.BuildProblem problem)
    {
        var position = new LspPosition(problem.Line - 1, Math.Max(0, problem.Column - 1));
        var severity = problem.Severity switch
        {
            Sdk.BuildProblemSeverity.Error => DiagnosticSeverity.Error,
            Sdk.BuildProblemSeverity.Warning => DiagnosticSeverity.Warning,
            _ => DiagnosticSeverity.Information,
        };
        // A zero-width range at the reported position, tagged with "build" as its source.
        return new LspDiagnostic(new LspRange(position, position), severity, problem.Message, problem.Code, "build");
    }

    // Same file and line; then the code or the message when both sides have a
    // code, otherwise the message or the severity.
    private static bool SameProblem(Entry live, Entry build)
        => build.Path is not null
           && string.Equals(live.Path, build.Path, Services.DocumentService.PathComparison)
           && live.Diagnostic.Range.Start.Line == build.Diagnostic.Range.Start.Line
           && (live.Diagnostic.Code is not { } lc || build.Diagnostic.Code is not { } bc
               ? SameMessage(live, build) || live.Diagnostic.Severity == build.Diagnostic.Severity
               : string.Equals(lc, bc, StringComparison.OrdinalIgnoreCase) || SameMessage(live, build));

    // The same mistake on one line, reported with different rule ids.
    private static bool SameMessage(Entry live, Entry build)
        => string.Equals(live.Diagnostic.Message.Trim(), build.Diagnostic.Message.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Calls made while a refresh is already posted return at once; the queued Refresh reads the
    /// latest state anyway.
    /// </summary>
    private void QueueRefresh()
    {
        if (_refreshQueued) return;
        _refreshQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh, Avalonia.Threading.DispatcherPriority.Background);
    }

    private void Refresh()
    {
        // Cleared before merging, so a change raised during this refresh queues a fresh one.
        _refreshQueued = false;
        var entries = Merge(_servers.AllDiagnostics, _build.Problems);
        _list.ItemsSource = entries;
        _errors.Text = $"{Count(DiagnosticSeverity.Error, entries)} Errors";
        _warnings.Text = $"{Count(DiagnosticSeverity.Warning, entries)} Warnings";
        _messages.Text = $"{Count(DiagnosticSeverity.Information, entries)} Messages";
    }

    /// <summary>
    /// Counts the merged list, so hints and build duplicates of live problems are never counted.
    /// </summary>
    private static int Count(DiagnosticSeverity severity, IReadOnlyList<Entry> entries) => entries.Count(e => e.Diagnostic.Severity == severity);

    private Control CreateRow(Entry entry)
    {
        var diagnostic = entry.Diagnostic;
        var root = _workspaceRoot();
        // A null path shows as empty. A path is made relative only when it starts with the root,
        // compared ignoring case; otherwise the full path is kept.
        var relative = entry.Path is null ? "" : root is not null && entry.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            ? Path.GetRelativePath(root, entry.Path) : entry.Path;
        // GetRelativePath returns "." when the path is the root itself; root "/work/app/" then
        // shows as "app".
        if (relative == ".") relative = Path.GetFileName(root!.TrimEnd(Path.DirectorySeparatorChar));
        // Columns hold the icon, code, message (takes the remaining width), path, then line
        // number.
        var row = new Grid { ColumnDefinitions = new("22,170,*,Auto,60") };
        var icon = MenuIcons.For(diagnostic.Severity switch
        {
            DiagnosticSeverity.Error => "error",
            DiagnosticSeverity.Warning => "warning",
            _ => "info"
        });
        icon.HorizontalAlignment = HorizontalAlignment.Left;
        icon.VerticalAlignment = VerticalAlignment.Center;
        Add(icon, 0);
        Add(new TextBlock { Text = diagnostic.Code ?? "", Opacity = 0.7, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, Margin = new(0, 0, 8, 0) }, 1);
        Add(new TextBlock { Text = diagnostic.Message, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis }, 2);
        Add(new TextBlock { Text = relative, Opacity = 0.7, Margin = new(12, 0, 0, 0) }, 3);
        // The line column stays blank for entries with no path or a negative line.
        if (entry.Path is not null && diagnostic.Range.Start.Line >= 0)
            Add(new TextBlock { Text = (diagnostic.Range.Start.Line + 1).ToString(), Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Right }, 4);
        // The tooltip shows the untrimmed message; build entries also get a note on where they
        // came from.
        ToolTip.SetTip(row, entry.FromBuild ? diagnostic.Message + "\n\nFrom the last build." : diagnostic.Message);
        return row;

        void Add(Control control, int column)
        {
            Grid.SetColumn(control, column);
            row.Children.Add(control);
        }
    }
}
