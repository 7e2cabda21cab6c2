/*
 * Shows the tests a TestService knows about as a tree of group nodes and test leaves, with a
 * toolbar, a text filter, an outcome summary and a details pane for the selected test. The
 * service's Changed event drives Rebuild, which saves which groups were collapsed, detaches the
 * old nodes from their tests, and builds a fresh tree from the tests the filter keeps. Between
 * rebuilds, each leaf listens to its TestItem and pushes outcome changes up through its parent
 * groups. That redraws the affected rows and refreshes the summary and details without a rebuild.
 * Running, debugging, cancelling and discovery are handed to the service, and going to a test's
 * source goes through the navigate callback with a file and a line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TordaTia.Sdk;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Testing;
using System.Collections.ObjectModel;
using System.ComponentModel;
using TestItem = TordaTia.Studio.Services.Testing.TestItem;

namespace TordaTia.Studio.Views;

/// <summary>
///     The test explorer. It finds, runs and debugs tests, shows them in a tree
///     grouped by the names they are nested under, and shows the outcome, message,
///     stack trace and output of the selected test.
/// </summary>
internal sealed class TestExplorerView : DockPanel
{
    /// <summary>
    /// Holds the test list, the outcomes and the busy flag, and every rebuild reads from it.
    /// </summary>
    private readonly TestService _tests;
    /// <summary>
    /// Opens a file at a line. Every call in this view passes a line of 1 or more, because the line
    /// is either raised to 1 or checked to be positive first.
    /// </summary>
    private readonly Func<string, int, Task> _navigate;
    /// <summary>
    /// Its items are the TestNode roots, which are replaced on every rebuild.
    /// </summary>
    private readonly TreeView _tree = new();
    private readonly TextBox _filter = new()
    {
        PlaceholderText = "Filter tests",
        Margin = new Thickness(4, 2)
    };
    /// <summary>
    /// Totals by outcome across all of the service's tests, not just the ones the filter shows.
    /// </summary>
    private readonly TextBlock _summary = new() { Margin = new Thickness(6, 2), Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Shown above the tree only when the service has no tests at all, saying whether it is
    /// working, found nothing, or has not looked yet.
    /// </summary>
    private readonly TextBlock _message = new() { Margin = new Thickness(10, 8), Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// ShowDetails clears and refills this whenever the selection or the selected test's outcome
    /// changes.
    /// </summary>
    private readonly StackPanel _details = new() { Margin = new Thickness(6), Spacing = 4 };
    private readonly ToolWindowToolbar _toolbar = new(icon => MenuIcons.Create(icon));
    /// <summary>
    /// Rebuild enables or disables all six buttons from the service's busy state, and Cancel is the
    /// only one enabled while busy.
    /// </summary>
    private readonly Button _runAll;
    private readonly Button _run;
    private readonly Button _runFailed;
    private readonly Button _debug;
    private readonly Button _refresh;
    private readonly Button _cancel;

    // the state a refresh has to keep, kept apart from the tree it rebuilds
    private readonly HashSet<string> _collapsed = [];
    /// <summary>
    /// The current top level of the tree. Rebuild walks it for collapsed groups and test handlers
    /// before it replaces it.
    /// </summary>
    private List<TestNode> _roots = [];

    public TestExplorerView(TestService tests, Func<string, int, Task> navigate)
    {
        _tests = tests;
        _navigate = navigate;
        // Each action gets an icon name, a label and a tooltip. Debug uses the "run" icon and Run
        // uses "run-without-debugging", the same as the context menu below.
        _runAll = _toolbar.AddAction("run-all", "Run All", "Run every test");
        _run = _toolbar.AddAction("run-without-debugging", "Run", "Run the selected tests or group");
        _runFailed = _toolbar.AddAction("run-failed", "Run Failed", "Run the tests that failed last time");
        _debug = _toolbar.AddAction("run", "Debug", "Debug the selected test");
        _cancel = _toolbar.AddAction("stop", "Cancel", "Cancel the run");
        _refresh = _toolbar.AddRight("refresh", "Refresh: find the tests again (builds if needed)");

        // Each row is built in code by Row, and each node's Children collection supplies the items
        // under it. A null item gets an empty panel.
        _tree.ItemTemplate = new FuncTreeDataTemplate<TestNode>(
            (node, _) => node is null ? new Panel() : Row(node),
            node => node.Children
        );
        // Binds each item's expanded state both ways to TestNode.IsExpanded. A group the user
        // collapses is recorded on its node, where Rebuild reads it into _collapsed, and a node
        // built collapsed opens collapsed.
        _tree.Styles.Add(new Style(x => x.OfType<TreeViewItem>())
        {
            Setters = { new Setter(TreeViewItem.IsExpandedProperty, new Binding("IsExpanded") { Mode = BindingMode.TwoWay }) }
        });
        _tree.SelectionChanged += (_, _) => ShowDetails();
        // Double-click and Enter both go to the selected test's source, and on a group they do
        // nothing.
        _tree.DoubleTapped += async (_, _) => await GoToTestAsync();
        _tree.KeyDown += async (_, e) =>
        {
            // Only Enter is handled, so arrow keys and other keys still reach the tree.
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Set before the await, because once the handler yields, the key event has already
            // finished routing.
            e.Handled = true;
            await GoToTestAsync();
        };

        var run = new MenuItem { Header = "_Run", Icon = MenuIcons.For("run-without-debugging") };
        run.Click += async (_, _) => await RunSelectedAsync();
        var debugItem = new MenuItem { Header = "_Debug", Icon = MenuIcons.For("run") };
        debugItem.Click += async (_, _) => await DebugSelectedAsync();
        var goItem = new MenuItem { Header = "_Go to Test", Icon = MenuIcons.For("go-to-definition") };
        goItem.Click += async (_, _) => await GoToTestAsync();
        _tree.ContextMenu = new ContextMenu { Items = { run, debugItem, new Separator(), goItem } };
        // With nothing selected the menu does not open. On a group only Run stays enabled, since
        // Debug and Go to Test need a single test.
        _tree.ContextMenu.Opening += (_, e) =>
        {
            TestNode? node = _tree.SelectedItem as TestNode;
            if (node is null)
            {
                e.Cancel = true;
                return;
            }

            debugItem.IsEnabled = goItem.IsEnabled = node.Test is not null;
        };

        // Run and Debug act on the selection, and the other buttons call the service directly.
        _runAll.Click += async (_, _) => await tests.RunAsync();
        _run.Click += async (_, _) => await RunSelectedAsync();
        _runFailed.Click += async (_, _) => await tests.RunFailedAsync();
        _debug.Click += async (_, _) => await DebugSelectedAsync();
        _refresh.Click += async (_, _) => await tests.DiscoverAsync();
        _cancel.Click += (_, _) => tests.Cancel();
        // Each change to the text rebuilds the whole tree from the service's tests.
        _filter.TextChanged += (_, _) => Rebuild();

        var heading = new StackPanel();
        heading.Children.Add(_toolbar);
        heading.Children.Add(_filter);
        heading.Children.Add(_summary);

        // Scrolls only vertically, so long lines wrap, and is capped at 260 pixels tall.
        var detailsScroll = new ScrollViewer { Content = _details, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, MaxHeight = 260 };
        // Three rows: the tree with its message, a 4-pixel splitter the user drags to resize, and
        // the details sized to their content.
        var layout = new Grid { RowDefinitions = new RowDefinitions("*,4,Auto") };
        var listArea = new DockPanel();
        // The message docks to the top, and the tree, added last, fills the rest.
        DockPanel.SetDock(_message, Avalonia.Controls.Dock.Top);
        listArea.Children.Add(_message);
        listArea.Children.Add(_tree);
        Grid.SetRow(listArea, 0);
        var splitter = new GridSplitter { ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(splitter, 1);
        Grid.SetRow(detailsScroll, 2);
        layout.Children.Add(listArea);
        layout.Children.Add(splitter);
        layout.Children.Add(detailsScroll);

        DockPanel.SetDock(heading, Avalonia.Controls.Dock.Top);
        Children.Add(heading);
        Children.Add(layout);

        // This first Rebuild fills the view now, and later ones come from the service's Changed
        // event.
        tests.Changed += Rebuild;
        Rebuild();
    }

    /// <summary>The icon a test's outcome is drawn with.</summary>
    private static string IconFor(TestOutcome outcome) => outcome switch
    {
        TestOutcome.Passed => "passed",
        TestOutcome.Failed => "failed",
        TestOutcome.Running => "running",
        TestOutcome.Skipped => "skipped",
        _ => "not-run"
    };

    /// <summary>
    ///     The tests again, against what the current run is doing, and the outcome
    ///     totals. Outcome changes go to the summary through
    ///     <see cref="TestNode.OutcomeChanged" /> instead, so the tree is not thrown
    ///     away every time one of those turns up.
    /// </summary>
    private void Rebuild()
    {
        // While a discovery or run is busy, only Cancel is enabled. Run Failed also needs at least
        // one failed test.
        bool busy = _tests.IsBusy;
        _runAll.IsEnabled = _refresh.IsEnabled = !busy;
        _run.IsEnabled = _debug.IsEnabled = !busy;
        _runFailed.IsEnabled = !busy && _tests.Tests.Any(t => t.Outcome == TestOutcome.Failed);
        _cancel.IsEnabled = busy;
        // its state is read out of the tree below, before the tree is thrown away for being out of date
        foreach (TestNode node in Flatten(_roots))
        {
            // Only groups are recorded as collapsed, and a group expanded again or a test has its
            // key removed. Keys are paths such as "/Core/Parsing", so a group keeps its state
            // across rebuilds even though its node object is new.
            if (node.Test is null && !node.IsExpanded)
            {
                _collapsed.Add(node.Key);
            }
            else
            {
                _collapsed.Remove(node.Key);
            }

            // Unhooks the old leaf from its TestItem, so the discarded node stops recomputing and
            // refreshing the summary when the test changes.
            node.Detach();
        }

        // Matches case-insensitively against the test's name or any of its group names, and empty
        // or blank text keeps every test. For example, "math" keeps a test named Add under the
        // group "MathTests".
        string filter = _filter.Text?.Trim() ?? "";
        IEnumerable<TestItem> shown = _tests.Tests.Where(
            t => filter.Length == 0
                 || t.Case.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
                 || t.Case.Group.Any(g => g.Contains(filter, StringComparison.OrdinalIgnoreCase))
        );
        // ItemsSource is set after Build, so the tree only sees finished nodes whose group
        // outcomes are already aggregated.
        _roots = Build(shown);
        _tree.ItemsSource = _roots;
        UpdateSummary();

        // Checks the service's full list, so a filter that hides every test leaves the tree empty
        // with no message.
        _message.IsVisible = _tests.Tests.Count == 0;
        _message.Text = busy ? "Working…" : _tests.HasDiscovered ? "No tests found. Test Explorer finds .NET test projects (xUnit, NUnit, MSTest), pytest tests and JUnit tests in Maven or Gradle projects." : "Refresh finds the tests in this folder; Run All finds and runs them.";
    }

    /// <summary>
    ///     Turns the tests into the tree, by the groups they are nested under, and
    ///     folds each level up with <see cref="TestNode.Recompute" />.
    /// </summary>
    private List<TestNode> Build(IEnumerable<TestItem> tests)
    {
        var roots = new List<TestNode>();
        foreach (TestItem test in tests)
        {
            List<TestNode> level = roots;
            TestNode? node = null;
            // Grows one group name at a time. For example, the groups ["Core", "Parsing"] give
            // "/Core" and then "/Core/Parsing".
            string path = "";
            foreach (string name in test.Case.Group)
            {
                path += "/" + name;
                // Looks only at group nodes, so a test and a group with the same name stay
                // separate rows.
                TestNode? existing = level.FirstOrDefault(n => n.Test is null && n.Name == name);
                if (existing is null)
                {
                    // A new group starts expanded unless its path was recorded as collapsed in the
                    // last rebuild.
                    existing = new TestNode(name, path, null, node) { IsExpanded = !_collapsed.Contains(path) };
                    level.Add(existing);
                    node?.Children.Add(existing);
                }

                node = existing;
                // A snapshot used only for the next lookup. Below the top level, new groups reach
                // the visible tree through node.Children.Add, and level.Add only matters at the
                // top, where level is roots itself.
                level = existing.Children.ToList();
            }

            // The leaf key is the group path plus the test's own key, for example "/Core/Parsing/"
            // followed by test.Key. A test with no groups becomes a root.
            var leaf = new TestNode(test.Case.Name, path + "/" + test.Key, test, node);
            // Leaves report outcome changes here, so the summary updates without a rebuild.
            leaf.OutcomeChanged += UpdateSummary;
            if (node is null)
            {
                roots.Add(leaf);
            }
            else
            {
                node.Children.Add(leaf);
            }
        }

        foreach (TestNode root in roots)
        {
            // Fills every group's outcome bottom-up. Roots have no parent, so nothing above them
            // is touched.
            root.Recompute();
        }

        return roots;
    }

    /// <summary>
    /// Depth first, each node before its descendants: A, then A's first child and its whole
    /// subtree, then A's next child.
    /// </summary>
    private static IEnumerable<TestNode> Flatten(IEnumerable<TestNode> nodes)
        => nodes.SelectMany(n => Flatten(n.Children).Prepend(n));

    private void UpdateSummary()
    {
        // Counts every test the service has, whatever the filter hides.
        IReadOnlyList<TestItem> tests = _tests.Tests;
        if (tests.Count == 0)
        {
            _summary.Text = "";
            return;
        }

        var counts = tests.GroupBy(t => t.Outcome).ToDictionary(g => g.Key, g => g.Count());
        string Count(TestOutcome outcome, string label)
            => counts.GetValueOrDefault(outcome) is var n && n > 0 ? $"{n} {label}" : "";
        _summary.Text =
            $"{tests.Count} test(s): {string.Join(", ", new[] { Count(TestOutcome.Passed, "passed"), Count(TestOutcome.Failed, "failed"), Count(TestOutcome.Skipped, "skipped"), Count(TestOutcome.Running, "running"), Count(TestOutcome.NotRun, "not run") }.Where(s => s.Length > 0))}";
        // Evaluated here too, because an outcome change reaches this method without going through
        // Rebuild.
        _runFailed.IsEnabled = !_tests.IsBusy && counts.GetValueOrDefault(TestOutcome.Failed) > 0;

        // keeps the details of the selected test in step with its outcome
        if (_tree.SelectedItem is TestNode { Test: not null })
        {
            ShowDetails();
        }
    }

    /// <summary>Run the tests under the selection, or all of them with nothing selected.</summary>
    private async Task RunSelectedAsync()
    {
        // With no selection, everything runs. A group runs every test shown under it, so tests the
        // filter hides are left out.
        if (_tree.SelectedItem is not TestNode node)
        {
            await _tests.RunAsync();
            return;
        }

        // Flatten includes the node itself, so selecting one test runs just that test.
        await _tests.RunAsync(Flatten([node]).Select(n => n.Test).OfType<TestItem>().ToList());
    }

    private async Task DebugSelectedAsync()
    {
        // Only a single test is debugged, and a selected group does nothing.
        if (_tree.SelectedItem is TestNode { Test: { } test })
        {
            await _tests.DebugAsync(test);
        }
    }

    private async Task GoToTestAsync()
    {
        if (_tree.SelectedItem is TestNode { Test: { Case: { File: { } file } test } })
        {
            await _navigate(file, Math.Max(1, test.Line));
        }
    }

    private void ShowDetails()
    {
        // Cleared first, so a group or an empty selection leaves the pane empty.
        _details.Children.Clear();
        if (_tree.SelectedItem is not TestNode { Test: { } test })
        {
            return;
        }

        var title = new TextBlock
        {
            Text = test.Case.Name,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The outcome icon sits beside the wrapping name, aligned to its top line.
        Control status = MenuIcons.For(IconFor(test.Outcome));
        status.VerticalAlignment = VerticalAlignment.Top;
        status.Margin = new Thickness(0, 1, 0, 0);
        var header = new DockPanel();
        header.Children.Add(status);
        header.Children.Add(title);
        DockPanel.SetDock(status, Avalonia.Controls.Dock.Left);
        title.Margin = new Thickness(6, 0, 0, 0);
        _details.Children.Add(header);
        TestResult? result = test.Result;
        // Running gives "Running…". NotRun gives "Not run yet" with no result or "Not run in the
        // last run" with one. Failed with a 12 ms result gives "Failed in 12 ms".
        string state = test.Outcome is TestOutcome.NotRun or TestOutcome.Running
            ? test.Outcome == TestOutcome.Running ? "Running…" : result is null ? "Not run yet" : "Not run in the last run"
            : $"{test.Outcome} in {Duration(result?.Duration ?? TimeSpan.Zero)}";
        _details.Children.Add(new TextBlock { Text = state + "   ·   " + test.Provider.DisplayName, Opacity = 0.7 });
        string? file = test.Case.File;
        if (file is not null)
        {
            // The line is raised to at least 1, the same as in GoToTestAsync.
            _details.Children.Add(Link($"{Path.GetFileName(file)}, line {test.Case.Line}", () => _navigate(file, Math.Max(1, test.Case.Line))));
        }

        // Message, failure link, trace and output appear only when there is a result and the
        // outcome is neither NotRun nor Running.
        if (result is null || test.Outcome is TestOutcome.NotRun or TestOutcome.Running)
        {
            return;
        }

        if (result.Message is { Length: > 0 } message)
        {
            _details.Children.Add(Block(message, Brushes.Transparent));
        }

        // Linked only with a positive line, so no clamping is needed.
        if (result.File is { } failureFile && result.Line > 0)
        {
            _details.Children.Add(Link($"Failed at {Path.GetFileName(failureFile)}, line {result.Line}", () => _navigate(failureFile, result.Line)));
        }

        if (result.StackTrace is { Length: > 0 } trace)
        {
            // The trace and the output use the smaller size with no background.
            _details.Children.Add(Block(trace, null, small: true));
        }

        if (result.Output is { Length: > 0 } output)
        {
            _details.Children.Add(new TextBlock { Text = "Output", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) });
            _details.Children.Add(Block(output, null, small: true));
        }
    }

    /// <summary>
    /// Trailing whitespace and newlines are trimmed so a block does not end in blank lines, and the
    /// text stays selectable for copying.
    /// </summary>
    private static SelectableTextBlock Block(string text, IBrush? background, bool small = false)
        => new()
        {
            Text = text.TrimEnd(),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = EditorDocument.EditorFont,
            FontSize = small ? 11 : 12,
            Background = background
        };

    private static readonly IBrush LinkBrush = new SolidColorBrush(Color.FromRgb(0x1F, 0x7A, 0xD4));

    /// <summary>A link button that takes focus like any other.</summary>
    private static Button Link(string text, Func<Task> go)
    {
        // A flat button with no padding, border or background and a hand cursor. Click awaits the
        // callback.
        var button = new Button { Content = new TextBlock { Text = text }, Padding = new Thickness(0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = LinkBrush, Cursor = new Cursor(StandardCursorType.Hand) };
        button.Click += async (_, _) => await go();
        return button;
    }

    /// <summary>
    /// 1.5 s gives "1.5 s", 1.234 s gives "1.23 s", and 0.0427 s gives "42 ms", because the
    /// milliseconds are truncated. A negative span shows as "0 ms".
    /// </summary>
    private static string Duration(TimeSpan duration)
        => duration.TotalSeconds >= 1
            ? $"{duration.TotalSeconds:0.##} s"
            : $"{Math.Max(0, (int)duration.TotalMilliseconds)} ms";

    private static Control Row(TestNode node)
    {
        var header = new TextBlock { Text = node.Name, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var detail = new TextBlock { Opacity = 0.55, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var glyph = new ContentControl { Width = 16, VerticalAlignment = VerticalAlignment.Center };
        // the icon and the duration or count follow the node's outcome as it changes
        void Redraw()
        {
            glyph.Content = MenuIcons.For(IconFor(node.Outcome));
            // A test shows its duration only when it passed or failed and has a result. A group
            // shows how many tests are under it, such as "5", and any other test shows nothing.
            detail.Text = node.Test is { Result: { } result, Outcome: TestOutcome.Passed or TestOutcome.Failed }
                ? Duration(result.Duration)
                : node.Test is null ? $"{node.Count}" : "";
        }

        // Drawn now and again on each property change of the node, including IsExpanded, which
        // just redraws the same content.
        Redraw();
        void OnChanged(object? sender, PropertyChangedEventArgs e)
        {
            Redraw();
        }

        node.PropertyChanged += OnChanged;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        row.Children.Add(glyph);
        row.Children.Add(header);
        row.Children.Add(detail);
        return row;
    }

    /// <summary>
    ///     A row of the tree: a group the tests under it share, shown once, or a
    ///     test. A group's outcome is folded up out of what is under it.
    /// </summary>
    private sealed class TestNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Null for a root. Used to push outcome changes upward.
        /// </summary>
        private readonly TestNode? _parent;
        /// <summary>
        /// A leaf starts with its test's outcome, and a group gets its outcome from the first
        /// Recompute.
        /// </summary>
        private TestOutcome _outcome;

        /// <summary>Whether the node is expanded in the tree.</summary>
        private bool _isExpanded = true;

        /// <summary>
        /// Stays empty for a leaf.
        /// </summary>
        public ObservableCollection<TestNode> Children { get; } = [];

        public TestNode(string name, string key, TestItem? test, TestNode? parent)
        {
            Name = name;
            Key = key;
            Test = test;
            _parent = parent;
            if (test is not null)
            {
                // The leaf stays subscribed until Detach.
                _outcome = test.Outcome;
                test.PropertyChanged += OnTestChanged;
            }
        }

        public string Name { get; }

        public string Key { get; }

        public TestItem? Test { get; }

        /// <summary>
        /// Counts leaves, so a group holding two tests and a subgroup with three has a Count of 5.
        /// </summary>
        public int Count => Test is not null ? 1 : Children.Sum(c => c.Count);

        public TestOutcome Outcome => _outcome;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Raises only on a real change, so the two-way binding writing back the same value
                // does not loop.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
            }
        }

        /// <summary>Raised with <see cref="Outcome" /> and <see cref="IsExpanded" />, for the row and the tree.</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>Raised when the node's test changes, for the window's summary.</summary>
        public event Action? OutcomeChanged;

        /// <summary>
        /// Any property change of the test triggers a recompute, not only a change of its outcome.
        /// </summary>
        private void OnTestChanged(object? sender, PropertyChangedEventArgs e)
        {
            Recompute();
            OutcomeChanged?.Invoke();
        }

        /// <summary>Drops the handler a rebuild of the tree would otherwise leave here for good.</summary>
        public void Detach()
        {
            if (Test is not null)
            {
                Test.PropertyChanged -= OnTestChanged;
            }
        }

        /// <summary>
        ///     Recomputes this node's outcome from the tests under it, and then the
        ///     outcomes of the nodes above it.
        /// </summary>
        public void Recompute()
        {
            // Down comes first so this node's own value is fresh before its ancestors aggregate
            // from it. For a leaf, Down just copies the test's outcome, and then every group on
            // the way to the root is aggregated again.
            RecomputeDown();
            _parent?.RecomputeUp();
        }

        /// <summary>A test's own outcome, or what the tests under it rolled up to.</summary>
        private void RecomputeDown()
        {
            if (Test is not null)
            {
                Set(Test.Outcome);
                return;
            }

            foreach (TestNode child in Children)
            {
                child.RecomputeDown();
            }

            Set(Aggregate());
        }

        /// <summary>
        /// Aggregates only from the children's stored outcomes without descending, so each step up
        /// costs one pass over that level.
        /// </summary>
        private void RecomputeUp()
        {
            Set(Aggregate());
            _parent?.RecomputeUp();
        }

        private TestOutcome Aggregate()
        {
            // Precedence is Running, then Failed, then NotRun (or no children), then Passed, else
            // Skipped. [Passed, Skipped] gives Passed, [Skipped, Skipped] gives Skipped, [Passed,
            // NotRun] gives NotRun, and [Failed, Running] gives Running.
            List<TestOutcome> outcomes = Children.Select(c => c.Outcome).ToList();
            if (outcomes.Contains(TestOutcome.Running))
            {
                return TestOutcome.Running;
            }

            if (outcomes.Contains(TestOutcome.Failed))
            {
                return TestOutcome.Failed;
            }

            return outcomes.Count == 0 || outcomes.Contains(TestOutcome.NotRun)
                ? TestOutcome.NotRun
                : outcomes.Contains(TestOutcome.Passed) ? TestOutcome.Passed : TestOutcome.Skipped;
        }

        private void Set(TestOutcome outcome)
        {
            // Notifies only on a change, so rows redraw only for nodes whose outcome actually
            // moved.
            if (_outcome == outcome)
            {
                return;
            }

            _outcome = outcome;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Outcome)));
        }
    }
}
