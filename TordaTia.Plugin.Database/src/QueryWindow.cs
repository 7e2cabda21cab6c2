/*
 * Runs one SQL document's queries. It builds the document's toolbar, its results-and-messages pane
 * and its status bar, keeps one database connection that is opened on demand, and hands the
 * selection or the whole text to QueryRunner on a worker thread. QueryRunner reports back through
 * the IQuerySink callbacks (ResultStarted, RowsRead, ResultEnded, Message), and each one posts its
 * work to the UI thread, so rows, text blocks and messages are applied in the order they were
 * reported. Grid mode stacks one read-only DataGrid per result set with splitters between them,
 * and text mode appends a formatted block per result. Changing the connection or database drops
 * the open connection, so the next execution reopens it with the new settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Database;

// The window a database SQL file opens in: a document with a toolbar above the editor and a docked results area
// below it. The platform-specific surface - driver, dialect, identifier parsing - lives behind IDatabaseDriver, which
// the DatabaseDrivers catalogue chooses from Connection.Platform.
internal sealed class QueryWindow : IQuerySink
{
    private readonly IPluginContext _context;
    /// <summary>
    /// Awaited after a connection change succeeds, once this window has already taken on the new
    /// connection, password, server version and default database.
    /// </summary>
    private readonly Func<ConnectResult, Task> _connected;
    private readonly Button _server;
    private readonly ComboBox _databases;
    private readonly Button _execute, _cancel;
    private readonly Grid _resultsHost;
    private readonly TextBox _resultsText; // the results-to-text view
    private readonly ObservableCollection<QueryMessage> _messages;
    private readonly TabControl _tabs;
    private readonly TabItem _resultsTab, _messagesTab;
    private readonly Border _pane;
    private readonly Border _status;
    private readonly TextBlock _statusText, _statusDetails;
    private readonly DispatcherTimer _clock; // ticks while executing, to show elapsed time - real time while running, the last query's time once done
    /// <summary>
    /// One entry per result set, in the order the runner started them. RowsRead and ResultEnded
    /// find their entry by reference to the runner's ResultSet, and in grid mode the Rows
    /// collection is the DataGrid's ItemsSource.
    /// </summary>
    private readonly List<(ResultSet Info, ObservableCollection<object[]> Rows)> _results = [];
    private DateTime _started; // when the running query began
    /// <summary>
    /// Running total of rows received during an execution, used by the status bar. It is replaced
    /// by the outcome's row count when the run finishes and reset to zero by ClearResults.
    /// </summary>
    private long _rows;
    private TimeSpan _elapsed; // the last query's elapsed time, kept for the status bar
    /// <summary>
    /// Opened by the first execution and reused while its State is Open. It is null after
    /// DropConnectionAsync, so the next OpenAsync makes a fresh one.
    /// </summary>
    private DbConnection? _connection;
    /// <summary>
    /// True once the dropdown holds the server's full list. It is reset on a connection change so
    /// the next drop-down opening lists the new server's databases.
    /// </summary>
    private bool _databasesLoaded;
    /// <summary>
    /// Set while this code itself changes the dropdown's items or selection, so the
    /// SelectionChanged handler doesn't take that for the user picking a database.
    /// </summary>
    private bool _switchingDatabase;
    /// <summary>
    /// Non-null only during an execution; IsRunning reads it and Cancel signals it.
    /// </summary>
    private CancellationTokenSource? _running;

    // cell colours, shared by every grid
    private static readonly IBrush NullBackground = new SolidColorBrush(Color.FromArgb(85, 255, 232, 124));
    /// <summary>
    /// Foreground for messages whose IsError is set in the Messages list.
    /// </summary>
    private static readonly IBrush ErrorText = new SolidColorBrush(Color.FromRgb(209, 52, 56));

    /// <summary>
    /// The password and server version come from a connection already made by the caller, and the
    /// database may be null. Every control and key binding is created here before the panels are
    /// handed to the document, and the status bar starts as Ready with an elapsed time of 00:00:00.
    /// </summary>
    public QueryWindow(IPluginContext context, IDocument document, DatabaseConnection connection, string password,
        string? serverVersion, string? database, Func<ConnectResult, Task> connected)
    {
        _context = context;
        Document = document;
        Connection = connection;
        Password = password;
        ServerVersion = serverVersion;
        Database = database;
        _connected = connected;

        ToolWindowToolbar toolbar = new(_context.Shell);
        // Its label is replaced with the server name by Describe.
        _server = toolbar.AddAction("server", "", "Change connection", true);
        _server.Click += async (_, _) => await ChangeConnectionAsync();
        _databases = new ComboBox { MinWidth = 160, Margin = new Thickness(4, 0) };
        toolbar.AddItem(_databases);
        toolbar.AddSeparator();
        _execute = toolbar.AddAction("run", "Execute", "Execute (F5)");
        _execute.Click += async (_, _) => await ExecuteAsync();
        _cancel = toolbar.AddAction("stop", "Cancel", "Cancel Executing Query (Alt+Break)");
        _cancel.Click += (_, _) => Cancel();
        _cancel.IsEnabled = false;
        toolbar.AddAction("task-list", "Parse", $"Parse ({KeyGestures.ForPlatform("Ctrl+F5")})").Click += (_, _) => Parse();
        toolbar.AddSeparator();
        toolbar.AddAction("table", "Grid", $"Results to Grid ({KeyGestures.ForPlatform("Ctrl+D")})").Click += (_, _) => SetMode(ResultsMode.Grid);
        toolbar.AddAction("output", "Text", $"Results to Text ({KeyGestures.ForPlatform("Ctrl+T")})").Click += (_, _) => SetMode(ResultsMode.Text);
        // The full database list is only fetched when the dropdown is first opened; until then it
        // holds just the current database.
        _databases.DropDownOpened += async (_, _) => await LoadDatabasesAsync();
        _databases.SelectionChanged += (_, _) =>
        {
            // Changes made by Describe or LoadDatabasesAsync are skipped through
            // _switchingDatabase, and picking the database already in use does nothing.
            if (!_switchingDatabase && _databases.SelectedItem is string database && database != Database)
                SwitchDatabase(database);
        };
        ToolTip.SetTip(_databases, "Available Databases");

        _resultsHost = new Grid();
        // This text box is added to _resultsHost only when text mode finishes a result, and
        // ClearResults removes it with the grids.
        _resultsText = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace"),
            FontSize = 12,
            BorderThickness = new Thickness(0),
        };

        _resultsTab = new TabItem { Header = Header("Results", "table"), Content = _resultsHost };
        _messages = [];
        ListBox messages = new()
        {
            ItemsSource = _messages,
            ItemTemplate = new FuncDataTemplate<QueryMessage>((message, _) =>
            {
                // The template can be asked for a null item; an empty panel is returned then.
                if (message is null) return new Panel();
                SelectableTextBlock block = new() { Text = message.Text, TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace"), FontSize = 12 };
                if (message.IsError) block.Foreground = ErrorText;
                // The hand cursor marks the messages that a double-click can jump from.
                if (message.Line is not null) block.Cursor = new Cursor(StandardCursorType.Hand);
                return block;
            }),
        };
        // Double-clicking a message that names a line moves the cursor there. The handler is on the ListBox with
        // handledEventsToo - the TextBlocks inside mark double-clicks handled before they bubble.
        messages.AddHandler(InputElement.DoubleTappedEvent, (_, e) =>
        {
            // A message with a line but no column jumps to column 1 of that line.
            if (e.Source is Control { DataContext: QueryMessage { Line: { } cursorLine } message })
                Document.GoTo(cursorLine, message.Column ?? 1);
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        _messagesTab = new TabItem { Header = Header("Messages", "output"), Content = messages };
        _tabs = new TabControl { Padding = new Thickness(0), ItemsSource = new[] { _resultsTab, _messagesTab } };

        // Hidden until the first Execute or Parse, or until Ctrl+R toggles it.
        _pane = new Border { IsVisible = false, BorderThickness = new Thickness(0, 1, 0, 0), BorderBrush = Brushes.Gray, Child = _tabs };
        _status = new Border { Padding = new Thickness(8, 2) };
        _statusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Black };
        _statusDetails = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.Black };
        _status.Child = new DockPanel
        {
            Children = { WithDock(_statusDetails, Dock.Right), _statusText },
        };
        // The timer only re-renders the status; the elapsed time itself is computed from _started
        // in ShowStatus.
        _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _clock.Tick += (_, _) => ShowStatus(StatusKind.Executing, "Executing query…");

        Document.SetPanels(new DocumentPanels { Top = toolbar, Bottom = _pane, Status = _status });
        // Key handlers take Task-returning functions, so the synchronous actions below are wrapped
        // with Run.
        Document.SetKeyHandler("F5", ExecuteAsync);
        Document.SetKeyHandler("Ctrl+E", ExecuteAsync);
        Document.SetKeyHandler("Ctrl+F5", () => Run(Parse));
        Document.SetKeyHandler("Alt+Pause", () => Run(Cancel));
        Document.SetKeyHandler("Alt+Cancel", () => Run(Cancel));
        Document.SetKeyHandler("Ctrl+R", () => Run(ToggleResultsPane));
        Document.SetKeyHandler("Ctrl+D", () => Run(() => SetMode(ResultsMode.Grid)));
        Document.SetKeyHandler("Ctrl+T", () => Run(() => SetMode(ResultsMode.Text)));
        // Closing the document cancels any running query, stops the clock and disposes the
        // connection.
        Document.Closed += (_, _) => Close();

        Describe();
        ShowStatus(StatusKind.Ready, "Connected.");
    }

    public IDocument Document { get; }
    public DatabaseConnection Connection { get; private set; }
    public string? Password { get; private set; }
    public string? Database { get; private set; }
    public string? ServerVersion { get; set; }
    public ResultsMode Mode { get; private set; }
    public bool IsRunning => _running is not null;

    // Raised when the results mode changes and when a query starts or finishes.
    public event Action? StateChanged;

    // Raised with the executed script after every execution, whether it succeeded or not.
    public event Action<QueryWindow, string>? Executed;

    /// <summary>
    /// Adapts a synchronous action to a key handler: it runs the action at once and returns an
    /// already-completed task.
    /// </summary>
    private static Task Run(Action action)
    {
        action();
        return Task.CompletedTask;
    }

    internal IReadOnlyList<(ResultSet Info, ObservableCollection<object[]> Rows)> Results => _results;
    internal IReadOnlyList<QueryMessage> Messages => _messages;
    internal string Status => _statusText.Text ?? "";
    internal string ResultsText => _resultsText.Text ?? "";
    internal bool ShowsResultsPane => _pane.IsVisible;
    internal bool ShowsResults => _tabs.SelectedItem == _resultsTab;
    internal ComboBox DatabasesBox => _databases;
    /// <summary>
    /// Counts the DataGrids now in the results area, one per result set shown in grid mode.
    /// </summary>
    internal int Grids => _resultsHost.GetLogicalDescendants().OfType<DataGrid>().Count();

    public async Task ExecuteAsync()
    {
        // A second execution is ignored while one is running; the F5 and Execute button paths both
        // land here.
        if (IsRunning) return;
        (string selection, int line, int column) = Document.Selection;
        string? script = selection.Length > 0 ? selection : Document.Text;
        if (selection.Length == 0) { line = 1; column = 1; }
        // A blank or whitespace-only script does nothing and leaves the previous results in place.
        if (string.IsNullOrWhiteSpace(script)) return;

        ClearResults();
        _pane.IsVisible = true;
        // The local copy keeps this run's token reachable after the finally block sets _running to
        // null.
        CancellationTokenSource running = _running = new CancellationTokenSource();
        _execute.IsEnabled = false;
        _cancel.IsEnabled = true;
        _started = DateTime.Now;
        _clock.Start();
        ShowStatus(StatusKind.Executing, "Executing query…");
        StateChanged?.Invoke();
        QueryOutcome outcome;
        try
        {
            try
            {
                // The connection is opened on the UI thread's context, and only the runner itself
                // moves to the thread pool.
                DbConnection connection = await OpenAsync(running.Token);
                IDatabaseDriver driver = DatabaseDrivers.For(Connection.Platform);
                // Passing the token to Task.Run too means a cancel that lands before the work
                // starts also ends up in the cancellation catch.
                outcome = await Task.Run(
                    () => QueryRunner.RunAsync(connection, driver, script, line, column, this, running.Token), running.Token);
            }
            catch (OperationCanceledException) when (running.IsCancellationRequested)
            {
                // Only cancellation of this run's own token counts as a user cancel. Any other
                // OperationCanceledException falls through to the general catch below.
                Message(new QueryMessage("Query was canceled by user.", true, null, null));
                outcome = new QueryOutcome(Succeeded: false, Canceled: true, Rows: 0, Elapsed: DateTime.Now - _started);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) // a driver's failure, surfaced in the Messages tab
            {
                // Any other failure, whether opening or running, is reported here. The connection
                // is then dropped, so the next execution opens a fresh one.
                Message(new QueryMessage($"Cannot connect to {Connection.ServerName}.\n{ex.Message}", true, null, null));
                outcome = new QueryOutcome(Succeeded: false, Canceled: false, Rows: 0, Elapsed: DateTime.Now - _started);
                await DropConnectionAsync();
            }
        }
        finally
        {
            // Always runs, so the buttons and the running flag are restored even if dropping the
            // connection throws.
            _clock.Stop();
            _running = null;
            _execute.IsEnabled = true;
            _cancel.IsEnabled = false;
        }
        // Raised before the posted summary below runs, with the script that was actually sent (the
        // selection or the whole text).
        Executed?.Invoke(this, script);
        // Posted at background priority so it lands after the rows and messages already queued.
        Dispatcher.UIThread.Post(() =>
        {
            _messages.Add(new QueryMessage($"\nCompletion time: {DateTimeOffset.Now:yyyy-MM-ddTHH:mm:ss.fffffffzzz}", false, null, null));
            // The outcome's row count replaces the running total built up by RowsRead.
            _rows = outcome.Rows;
            _elapsed = outcome.Elapsed;
            if (outcome.Canceled) ShowStatus(StatusKind.Canceled, "Query canceled.");
            else if (outcome.Succeeded) ShowStatus(StatusKind.Succeeded, "Query executed successfully.");
            else ShowStatus(StatusKind.Failed, "Query completed with errors.");
            // The Results tab is chosen only for a successful run that produced at least one
            // result set. Failed, canceled or row-less runs land on Messages.
            _tabs.SelectedItem = outcome.Succeeded && _results.Count > 0 ? _resultsTab : _messagesTab;
            StateChanged?.Invoke();
        }, DispatcherPriority.Background);
    }

    // Splits the script into its commands and shows the accepted ones in the Messages tab - no query is run.
    public void Parse()
    {
        // Ignored during execution so the running query's output isn't cleared.
        if (IsRunning) return;
        (string selection, int line, int column) = Document.Selection;
        string? script = selection.Length > 0 ? selection : Document.Text;
        if (selection.Length == 0) { line = 1; column = 1; }

        ClearResults();
        _pane.IsVisible = true;
        // Any message returned here is treated as a parse failure; an empty list means success and
        // gets the completion message instead.
        List<QueryMessage> commands = QueryRunner.Parse(script, Connection.Platform, line, column);
        foreach (QueryMessage message in commands) _messages.Add(message);
        if (commands.Count == 0) _messages.Add(new QueryMessage("Commands completed successfully.", false, null, null));
        _tabs.SelectedItem = _messagesTab;
        ShowStatus(commands.Count == 0 ? StatusKind.Succeeded : StatusKind.Failed, commands.Count == 0 ? "Parse succeeded." : "Parse found errors.");
    }

    /// <summary>
    /// Only signals the token; ExecuteAsync turns the resulting cancellation into the canceled
    /// outcome and status.
    /// </summary>
    public void Cancel() => _running?.Cancel();

    public void ToggleResultsPane() => _pane.IsVisible = !_pane.IsVisible;

    /// <summary>
    /// Checked when each result's posted callback runs, so it affects result sets handled after the
    /// change; output already shown stays as it is.
    /// </summary>
    public void SetMode(ResultsMode mode)
    {
        Mode = mode;
        _context.Shell.SetStatus($"Results to {(mode == ResultsMode.Grid ? "Grid" : "Text")}");
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Opens the connect dialog prefilled with the current settings, and a dismissed dialog (null)
    /// changes nothing. The old connection is disposed before the new settings are taken, and the
    /// database becomes the driver's default for the new connection.
    /// </summary>
    public async Task ChangeConnectionAsync()
    {
        if (IsRunning) return;
        ConnectResult? result = await ConnectDialog.ShowAsync(_context.Shell.MainWindow!, Connection, Password);
        if (result is null) return;
        await DropConnectionAsync();
        Connection = result.Connection;
        Password = result.Password;
        ServerVersion = result.ServerVersion;
        Database = DatabaseDrivers.For(Connection.Platform).DefaultDatabaseFor(result.Connection);
        // Forces the next drop-down opening to list the new server's databases.
        _databasesLoaded = false;
        Describe();
        ShowStatus(StatusKind.Ready, "Connected.");
        await _connected(result);
    }

    /// <summary>
    /// Only records the database and drops the connection without awaiting its disposal; the next
    /// execution reopens on the chosen database.
    /// </summary>
    private void SwitchDatabase(string database)
    {
        if (IsRunning) return;
        Database = database;
        _ = DropConnectionAsync();
        Describe();
        ShowStatus(StatusKind.Ready, "Connected.");
    }

    // Lists the server's databases into the toolbar's dropdown the first time it's opened.
    private async Task LoadDatabasesAsync()
    {
        // After a failure the flag stays false, so the next opening tries again.
        if (_databasesLoaded) return;
        try
        {
            IDatabaseDriver driver = DatabaseDrivers.For(Connection.Platform);
            var databases = await Task.Run(async () =>
            {
                // Listed on a connection of its own, not the query window's one.
                DbConnection connection = await driver.OpenAsync(Connection, Password, null, CancellationToken.None);
                try
                {
                    return await driver.DatabasesAsync(connection, CancellationToken.None);
                }
                finally
                {
                    await connection.DisposeAsync();
                }
            });
            // Guarded so that setting the list and reselecting the current database doesn't
            // trigger SwitchDatabase.
            _switchingDatabase = true;
            _databases.ItemsSource = databases;
            _databases.SelectedItem = Database;
            _switchingDatabase = false;
            _databasesLoaded = true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) // any driver failure; the dropdown just stays empty
        {
            _context.Shell.SetStatus($"Couldn't list the databases: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the cached connection while it is Open. Otherwise it disposes any closed or broken
    /// one and opens a new one with the current connection, password and database, asking for the
    /// server version only when it isn't known yet.
    /// </summary>
    private async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        if (_connection is { State: ConnectionState.Open }) return _connection;
        await DropConnectionAsync();
        // A platform without a driver throws here, and ExecuteAsync's general catch shows that in
        // Messages.
        IDatabaseDriver driver = DatabaseDrivers.For(Connection.Platform)
            ?? throw new InvalidOperationException($"{DatabaseHost.ProductName} can't connect to {DatabasePlatforms.Get(Connection.Platform).DisplayName} yet.");
        _connection = await driver.OpenAsync(Connection, Password, Database, cancellationToken);
        ServerVersion ??= await driver.ServerVersionAsync(_connection, cancellationToken);
        // Posted so the toolbar labels are refreshed on the UI thread after the new connection is
        // in place.
        Dispatcher.UIThread.Post(Describe);
        return _connection;
    }

    /// <summary>
    /// The field is cleared before the await, so nothing reuses a connection while it is being
    /// disposed. Calling this with no connection does nothing.
    /// </summary>
    private async Task DropConnectionAsync()
    {
        if (_connection is not null)
        {
            DbConnection connection = _connection;
            _connection = null;
            await connection.DisposeAsync();
        }
    }

    private void Close()
    {
        _running?.Cancel();
        _clock.Stop();
        _ = DropConnectionAsync();
    }

    /// <summary>
    /// Clears the grids, the splitters and their row definitions, the text output, the messages and
    /// the row count. The last elapsed time is kept.
    /// </summary>
    private void ClearResults()
    {
        _results.Clear();
        _resultsHost.Children.Clear();
        _resultsHost.RowDefinitions.Clear();
        _resultsText.Text = "";
        _messages.Clear();
        _rows = 0;
    }

    /// <summary>
    /// Called from the runner's thread. The rows collection is recorded in either mode, because
    /// text mode renders from it when the result ends; a grid is built only in grid mode.
    /// </summary>
    public void ResultStarted(ResultSet result)
    {
        Dispatcher.UIThread.Post(() =>
        {
            ObservableCollection<object[]> rows = [];
            _results.Add((result, rows));
            if (Mode == ResultsMode.Grid) AddGrid(result, rows);
        });
    }

    // Queued to the UI thread - no await per batch on the executor's side, so a slow UI never holds off the next
    // batch from the server.
    public void RowsRead(ResultSet result, IReadOnlyList<object[]> rows)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // On a tuple list FirstOrDefault yields a default tuple whose Rows is null when no
            // entry matches, and those rows are then dropped.
            ObservableCollection<object[]>? output = _results.FirstOrDefault(r => ReferenceEquals(r.Info, result)).Rows;
            if (output is null) return;
            foreach (object[] row in rows) output.Add(row);
            // Counted in both modes, so the status bar's row total doesn't depend on the results
            // mode.
            _rows += rows.Count;
        });
    }

    // Text mode's output is the result's whole block - posted after the last row so it lands in the same order.
    public void ResultEnded(ResultSet result)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (Mode != ResultsMode.Text) return;
            // A result with no recorded entry is rendered as having no rows.
            ObservableCollection<object[]> rows = _results.FirstOrDefault(r => ReferenceEquals(r.Info, result)).Rows ?? [];
            // The collected rows are copied into a fresh ResultSet over the same columns for
            // QueryRunner.AsText to render as one block.
            ResultSet whole = new(result.Columns);
            whole.Rows.AddRange(rows);
            // For example, 1234 rows shows as "(1,234 rows affected)" under an en-US culture, and
            // exactly one row uses the singular form.
            string count = rows.Count == 1 ? "(1 row affected)" : $"({rows.Count.ToString("N0", CultureInfo.CurrentCulture)} rows affected)";
            _resultsText.Text += $"{QueryRunner.AsText(whole)}\n{count}\n\n";
            // The text box is added once, on the first text result after ClearResults.
            if (!_resultsHost.Children.Contains(_resultsText)) _resultsHost.Children.Add(_resultsText);
        });
    }

    /// <summary>
    /// Posted like the row callbacks, so messages keep their place relative to the rows.
    /// </summary>
    public void Message(QueryMessage message) => Dispatcher.UIThread.Post(() => _messages.Add(message));

    /// <summary>
    /// Builds a read-only grid bound to the result's rows collection, so rows posted later appear
    /// as they are added. It also sets up the right-click copy menu and the corner select-all, and
    /// stacks the grid below any earlier ones.
    /// </summary>
    private void AddGrid(ResultSet result, ObservableCollection<object[]> rows)
    {
        DataGrid grid = new()
        {
            ItemsSource = rows,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserSortColumns = false,
            CanUserResizeColumns = true,
            CanUserReorderColumns = true,
            SelectionMode = DataGridSelectionMode.Extended,
            ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader,
            HeadersVisibility = DataGridHeadersVisibility.All,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            FontSize = 12,
            RowHeight = 22,
            RowHeaderWidth = 48,
        };
        // Number the rows in the row headers, and give the grid a transparent background when it has none.
        grid.LoadingRow += (_, e) => e.Row.Header = (e.Row.Index + 1).ToString(CultureInfo.CurrentCulture);
        if (grid.Background is null)
        {
            IBrush value = Brushes.Transparent;
            grid.Background = value;
        }

        // Tunnel routing with handledEventsToo lets the corner click be seen before the grid's own
        // handling can consume it.
        grid.AddHandler(InputElement.PointerPressedEvent, OnGridPressed, RoutingStrategies.Tunnel, true);

        for (int i = 0; i < result.Columns.Count; i++)
        {
            // Copied per iteration so each column's closures keep their own index.
            int index = i;
            ResultColumn column = result.Columns[i];
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = column.Name,
                CellTemplate = new FuncDataTemplate<object[]>((row, _) => Cell(row is null ? null : row[index], column.IsNumeric, index)),
                ClipboardContentBinding = new Binding($"[{index}]") { Converter = FormatConverter.Instance },
            });
        }
        // Right-clicking a cell doesn't select it, so the clicked row is selected here and its column remembered
        // for Copy Value.
        int? clickedColumn = null;
        // Registered as a tunnel handler so the clicked column is known before the context menu
        // opens.
        grid.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(grid).Properties.IsRightButtonPressed) return;
            clickedColumn = null;
            // Walks up from the element under the pointer towards the grid, looking for the cell
            // control that Cell tagged with its column.
            for (Visual? visual = e.Source as Visual; visual is not null && !ReferenceEquals(visual, grid); visual = visual.GetVisualParent())
            {
                if (visual is Control { Tag: int column } && visual.DataContext is object[] selectedRow)
                {
                    clickedColumn = column;
                    // An existing multi-row selection is kept when the right-clicked row is
                    // already part of it.
                    if (!grid.SelectedItems.Contains(selectedRow)) grid.SelectedItem = selectedRow;
                    break;
                }
            }
        }, RoutingStrategies.Tunnel);
        IReadOnlyList<string> headers = [.. result.Columns.Select(c => c.Name)];

        MenuItem copyValue = CopyItem("Copy _Value", null, async () => await CopyAsync(clickedColumn, withHeaders: false));
        MenuItem copyRow = CopyItem("Copy _Row", null, async () => await CopyAsync());
        MenuItem copyWithHeaders = CopyItem("Copy Row with _Headers", "Ctrl+C", async () => await CopyAsync(withHeaders: true)); // Ctrl+C is the grid's own copy, which includes the headers

        ContextMenu menu = new();
        menu.Items.Add(copyValue);
        menu.Items.Add(copyRow);
        menu.Items.Add(copyWithHeaders);
        // Copy Value needs both a selection and a known clicked column, while the row copies need
        // only a selection.
        menu.Opening += (_, e) =>
        {
            bool haveSelection = grid.SelectedItems.Count > 0;
            copyValue.IsEnabled = haveSelection && clickedColumn is not null;
            copyRow.IsEnabled = copyWithHeaders.IsEnabled = haveSelection;
        };
        grid.ContextMenu = menu;

        // From the second grid on, an auto-height splitter row comes first. Three result sets, for
        // example, give five rows: star, auto, star, auto, star.
        if (_resultsHost.Children.Count > 0)
        {
            _resultsHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            GridSplitter splitter = new() { Height = 5, Background = Brushes.Gray, Opacity = 0.3, ResizeDirection = GridResizeDirection.Rows };
            Grid.SetRow(splitter, _resultsHost.RowDefinitions.Count - 1);
            _resultsHost.Children.Add(splitter);
        }
        // Each grid gets a share of the height but never less than 60.
        _resultsHost.RowDefinitions.Add(new RowDefinition(GridLength.Star) { MinHeight = 60 });
        Grid.SetRow(grid, _resultsHost.RowDefinitions.Count - 1);
        _resultsHost.Children.Add(grid);

        // The row-header column's corner (top left) is outside the cells: a left-click there selects every cell,
        // like a spreadsheet's corner - the grid is read-only, so nothing's typed into the selection.
        void OnGridPressed(object? sender, PointerPressedEventArgs pressed)
        {
            if (!pressed.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
            DataGridColumnHeadersPresenter? presenter = grid.FindDescendantOfType<DataGridColumnHeadersPresenter>();
            if (presenter?.TranslatePoint(new Point(0, 0), grid) is not { } headerTopLeft) return;
            Point position = pressed.GetPosition(grid);
            // Only a press left of the column headers' left edge and within their height counts as
            // the corner.
            if (position.X >= headerTopLeft.X || position.Y < headerTopLeft.Y || position.Y >= headerTopLeft.Y + presenter.Bounds.Height) return;
            grid.SelectAll();
            grid.Focus();
            pressed.Handled = true;
        }

        // SelectedItems follows selection order, so rows are returned in their result order
        // instead. The HashSet matches arrays by reference, since object[] has no value equality.
        IReadOnlyList<object[]> SelectedRowsInOrder()
        {
            HashSet<object> selected = [.. grid.SelectedItems.OfType<object[]>()];
            List<object[]> ordered = [];
            ordered.AddRange(rows.Where(selected.Contains));
            return ordered;
        }

        // The columns in their on-screen order: Columns is definition order, which drag-reordering leaves alone.
        IReadOnlyList<int> DisplayOrderedColumns()
        {
            List<int> order = [];
            // IndexOf maps each column back to its definition index, which is also its index into
            // the row arrays.
            order.AddRange(grid.Columns.OrderBy(c => c.DisplayIndex).Select(c => grid.Columns.IndexOf(c)));
            return order;
        }

        // Does nothing when no row is selected or when no clipboard is available from the grid's
        // top level.
        async Task CopyAsync(int? column = null, bool withHeaders = false)
        {
            IReadOnlyList<object[]> selected = SelectedRowsInOrder();
            if (selected.Count == 0) return;
            IClipboard? clipboard = TopLevel.GetTopLevel(grid)?.Clipboard;
            if (clipboard is not null)
                await clipboard.SetTextAsync(CopyText(selected, headers, DisplayOrderedColumns(), column, withHeaders));
        }

        // The gesture text is translated for the current platform and parsed for display on the
        // menu item; the copy itself runs from Click.
        MenuItem CopyItem(string header, string? gesture, Func<Task> copy)
        {
            MenuItem item = new()
            {
                Header = header,
                InputGesture = gesture is null ? null : KeyGesture.Parse(KeyGestures.ForPlatform(gesture)),
                Icon = _context.Shell.CreateIcon("copy"),
            };
            item.Click += async (_, _) => await copy();
            return item;
        }
    }

    /// <summary>
    /// Builds tab-separated text with one line per row, preceded by a header line when withHeaders
    /// is set, all joined with the platform newline. A given column overrides the on-screen order
    /// and copies just that value. For example, headers Id and Name shown in order [1, 0] with
    /// headers gives "Name\tId" followed by each row's formatted Name and Id.
    /// </summary>
    internal static string CopyText(IReadOnlyList<object[]> rows, IReadOnlyList<string> headers, IReadOnlyList<int> columnOrder, int? column, bool withHeaders)
    {
        IReadOnlyList<int> columns = column is { } only ? [only] : columnOrder;
        List<string> lines = new(rows.Count + 1);
        if (withHeaders) lines.Add(string.Join('\t', columns.Select(i => headers[i])));
        lines.AddRange(rows.Select(row => string.Join('\t', columns.Select(i => QueryRunner.Format(row[i])))));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Line endings are replaced by spaces so multi-line values stay on one grid row. Null values
    /// get a highlighted border behind the text so they stand apart from empty strings.
    /// </summary>
    private static Control Cell(object? value, bool numeric, int column)
    {
        TextBlock text = new()
        {
            Text = QueryRunner.Format(value).ReplaceLineEndings(" "),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 600,
            Padding = new Thickness(4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = numeric ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };
        Control cell = value is null ? new Border { Background = NullBackground, Child = text } : text;
        cell.Tag = column; // which column this cell is in - read by the right-click handler
        return cell;
    }

    /// <summary>
    /// The background colour follows the kind: yellow while executing or canceled, green on
    /// success, red on failure, blue when ready.
    /// </summary>
    private void ShowStatus(StatusKind kind, string text)
    {
        _status.Background = new SolidColorBrush(kind switch
        {
            StatusKind.Executing or StatusKind.Canceled => Color.FromRgb(255, 240, 179),
            StatusKind.Succeeded => Color.FromRgb(204, 235, 200),
            StatusKind.Failed => Color.FromRgb(246, 201, 201),
            _ => Color.FromRgb(214, 228, 242),
        });
        _statusText.Text = text;
        // While executing, the time is live from _started; otherwise it is the last query's kept
        // time.
        TimeSpan time = kind == StatusKind.Executing ? DateTime.Now - _started : _elapsed;
        // Rows are left out for Ready and Executing. For example, 1500 rows shows as "1,500 rows"
        // under an en-US culture.
        string rows = kind is StatusKind.Ready or StatusKind.Executing ? "" : _rows == 1 ? "1 row" : $"{_rows.ToString("N0", CultureInfo.CurrentCulture)} rows";
        // Empty parts, such as a missing database or an omitted row count, are dropped before
        // joining, so no empty separators appear.
        _statusDetails.Text = string.Join("   |   ",
        new[]
        {
            $"{Connection.ServerName} ({ServerVersion ?? DatabasePlatforms.Get(Connection.Platform).DisplayName})",
            Connection.User,
            Database ?? "",
            $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}",
            rows,
        }
        .Where(s => s.Length > 0));
    }

    private void Describe()
    {
        // The label is updated only when the action's content is a StackPanel whose last child is
        // a TextBlock. The toolbar's label is an AccessText, where "__" shows one "_" of the name.
        if (_server.Content is StackPanel { Children: { } children } && children.Count >= 1 && children[^1] is TextBlock serverName)
            serverName.Text = serverName is AccessText ? Connection.ServerName.Replace("_", "__") : Connection.ServerName;
        ToolTip.SetTip(_server, $"{Connection.ServerName} ({Connection.User}): change connection");
        // Guarded so repopulating the dropdown doesn't trigger SwitchDatabase.
        _switchingDatabase = true;
        if (!_databasesLoaded) _databases.ItemsSource = new[] { Database }; // until Available Databases is first opened, fall back to the current one
        _databases.SelectedItem = Database;
        _switchingDatabase = false;
    }

    /// <summary>
    /// Builds a tab header from an optional shell icon followed by the text; the icon is skipped
    /// when the shell returns none.
    /// </summary>
    private Control Header(string text, string icon)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
        Control? image = _context.Shell.CreateIcon(icon);
        if (image is not null) panel.Children.Add(image);
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Sets the attached Dock value and returns the same control, so it can be used inside a
    /// collection initializer.
    /// </summary>
    private static Control WithDock(Control control, Dock dock)
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    // Formats a cell's value for the grid's own clipboard copy.
    private sealed class FormatConverter : IValueConverter
    {
        /// <summary>
        /// One shared instance serves every grid's clipboard binding.
        /// </summary>
        public static readonly FormatConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => QueryRunner.Format(value);

        /// <summary>
        /// The binding is only read for copying, so converting back is not supported.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>
    /// Picks the status bar's colour, and whether the live elapsed time and the row count are
    /// shown.
    /// </summary>
    private enum StatusKind
    {
        Ready,
        Executing,
        Succeeded,
        Failed,
        Canceled,
    }
}
