/*
 * Shows a modal window that collects the details for a database server or a SQLite file, opens a
 * trial connection, and hands back the outcome. ShowAsync builds the dialog, waits for it to
 * close, and returns _result, which both connect paths set only after the driver has opened the
 * connection and reported a server version. The constructor lays out one grid of labelled rows and
 * sorts them into server rows and file rows. ShowPlatform swaps between those sets when the server
 * type changes, and ShowAuthentication then enables or fills the sign-in fields. Cancel trips the
 * token of any attempt in progress, and internal accessors expose the controls and the connect
 * path to tests.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace TordaTia.Plugin.Database;

/// <summary>Connection details: where the server is and who signs in (a SQLite database is just a file).</summary>
internal sealed class ConnectDialog : Window
{
    private readonly ComboBox _platform = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBox _host = new() { MinWidth = 240 };
    private readonly TextBox _port = new() { Width = 70 };
    private readonly TextBox _user = new();
    private readonly TextBox _password = new() { PasswordChar = '•', RevealPassword = false };
    private readonly CheckBox _remember = new() { Content = "_Remember password" };
    private readonly TextBox _database = new() { PlaceholderText = "<default>" };
    private readonly TextBox _service = new(); // Oracle's SID / service name
    private Label _serviceLabel;
    private Label _databaseLabel;
    private readonly ComboBox _authentication = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _trust = new() { Content = "_Trust server certificate" };
    private readonly TextBox _file = new() { Width = 300, PlaceholderText = "A .db, .sqlite or .sqlite3 file" };
    private readonly Button _browse = new() { Content = "_Browse…" };
    private readonly Button _newFile = new() { Content = "_New…" };
    private readonly CheckBox _readOnly = new() { Content = "Open read-_only" };
    /// <summary>
    /// ConnectFileAsync sets CreateFile only when this path matches the file typed in the box after
    /// full-path normalisation; any edit to the box that changes the text clears it.
    /// </summary>
    private string _creating; // the file the last pick chose, and may yet have to create
    /// <summary>
    /// Filled once by the constructor; ShowPlatform shows one list and hides the other.
    /// </summary>
    private readonly List<Control> _serverRows = [];
    private readonly List<Control> _fileRows = [];
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, IsVisible = false,
    };
    private readonly Button _connect = new() { Content = "_Connect", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
    private readonly string _id;
    /// <summary>
    /// Stays null unless a connection opened, so closing the window any other way makes ShowAsync
    /// return null.
    /// </summary>
    private ConnectResult _result;
    private CancellationTokenSource _connecting;

    private ConnectDialog(DatabaseConnection existing, string password)
    {
        // An existing connection keeps its Id, so the result carries the same identity; a new
        // connection gets a fresh one.
        _id = existing?.Id ?? DatabaseConnection.NewId();
        Title = "Connect to Server";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        List<DatabasePlatform> platforms = [.. DatabaseDrivers.Supported];
        _platform.ItemsSource = platforms.Select(p => DatabasePlatforms.Get(p).DisplayName).ToList();
        // IndexOf gives -1 when the existing platform isn't among the supported ones; the clamp
        // then picks the first supported platform.
        _platform.SelectedIndex = Math.Max(0, platforms.IndexOf(existing?.Platform ?? platforms[0]));

        // The SelectionChanged handler captures this local and reassigns it, so inside the handler
        // it always holds the previously selected platform's driver.
        IDatabaseDriver driver = DatabaseDrivers.For(platforms[_platform.SelectedIndex]);
        _host.Text = existing?.Host ?? "localhost";
        // A stored port of 0 or less counts as unset and falls back to the driver's default text,
        // which is empty for SQL Server.
        _port.Text = existing is not null && existing.Port > 0
            ? existing.Port.ToString(CultureInfo.InvariantCulture) : PortText(driver);
        _user.Text = existing?.User ?? driver.DefaultUser;
        _password.Text = password ?? "";
        _database.Text = existing?.Database ?? "";
        _service.Text = existing?.ServiceName ?? "FREEPDB1"; // a default Oracle container database's service name
        _remember.IsChecked = existing?.RememberPassword ?? false;
        _trust.IsChecked = existing?.TrustServerCertificate ?? false;
        // For SQLite the Host field holds the database file's path.
        _file.Text = existing?.Platform == DatabasePlatform.Sqlite ? existing.Host : "";
        _readOnly.IsChecked = existing?.ReadOnly ?? false;
        _file.TextChanged += (_, _) => // only what was chosen to be created may be created
        {
            if (_creating != null && _file.Text != _creating)
            {
                _creating = null;
            }
        };
        _browse.Click += async (_, _) => await BrowseAsync(create: false);
        _newFile.Click += async (_, _) => await BrowseAsync(create: true);

        // The row lists are still empty and the labels null here, so this call only fills the
        // authentication choices and sets the visibility of individual controls; the call after
        // the layout covers the rows.
        ShowPlatform(platforms[_platform.SelectedIndex], existing?.Authentication ?? DefaultAuthentication(platforms[_platform.SelectedIndex]));
        _platform.SelectionChanged += (_, _) =>
        {
            IDatabaseDriver previous = driver;
            driver = DatabaseDrivers.For(Platform);
            // Only a port or user still showing the old driver's default is replaced, so typed
            // values survive a type change; switching to SQL Server turns a default port into
            // empty text.
            if (_port.Text == PortText(previous))
            {
                _port.Text = PortText(driver); // untouched defaults follow the server type
            }
            if (_user.Text == previous.DefaultUser)
            {
                _user.Text = driver.DefaultUser;
            }
            // A type change resets authentication to the new platform's first choice rather than
            // the stored one.
            ShowPlatform(Platform, DefaultAuthentication(Platform));
        };
        _authentication.SelectionChanged += (_, _) => ShowAuthentication();
        // ShowAuthentication also ANDs in IsAvailable, so the box stays disabled whatever the
        // authentication.
        if (!CredentialStore.IsAvailable)
        {
            _remember.IsEnabled = false;
            ToolTip.SetTip(_remember,
                "This system has no credential store " + DatabaseHost.ProductName + " can use (on Linux, install libsecret's secret-tool).");
        }

        Button cancel = new() { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => // a connection in flight is cancelled, not waited out
        {
            _connecting?.Cancel();
            Close();
        };
        _connect.Click += async (_, _) => await ConnectAsync();

        Grid grid = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        // Adds an Auto row definition on each call, so callers pass row numbers 0 to 10 in order.
        // The label's Target lets its underscore access key move focus to the control. The label
        // is returned so callers can file it or keep it.
        Label Row(int row, string label, Control control)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Label prompt = new() { Content = label, Target = control, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) };
            Grid.SetRow(prompt, row);
            Grid.SetRow(control, row);
            Grid.SetColumn(control, 1);
            grid.Children.Add(prompt);
            grid.Children.Add(control);
            return prompt;
        }
        void Server(Label label, Control control) // the fields a server needs; SQLite's are a file
        {
            _serverRows.Add(label);
            _serverRows.Add(control);
        }
        Row(0, "Server _type:", _platform);
        StackPanel hostRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        hostRow.Children.Add(_host);
        hostRow.Children.Add(new Label { Content = "_Port:", Target = _port, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) });
        hostRow.Children.Add(_port);
        Server(Row(1, "Server _name:", hostRow), hostRow);
        // The service row stays out of _serverRows because only Oracle shows it; ShowPlatform sets
        // its visibility directly.
        _serviceLabel = Row(2, "Ser_vice name:", _service);
        Server(Row(3, "_Authentication:", _authentication), _authentication);
        Server(Row(4, "_User name:", _user), _user);
        Server(Row(5, "Pass_word:", _password), _password);
        Server(Row(6, "", _remember), _remember);
        // Kept so ShowPlatform can relabel it "Schema" for Oracle.
        _databaseLabel = Row(7, "_Database:", _database);
        Server(_databaseLabel, _database);
        // The loop in ShowPlatform makes this row visible for every server type, and the later
        // _trust line hides it again unless the type is SQL Server; that order must hold.
        Server(Row(8, "", _trust), _trust);
        StackPanel fileRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        fileRow.Children.Add(_file);
        fileRow.Children.Add(_browse);
        fileRow.Children.Add(_newFile);
        _fileRows.Add(Row(9, "Database _file:", fileRow));
        _fileRows.Add(fileRow);
        _fileRows.Add(Row(10, "", _readOnly));
        _fileRows.Add(_readOnly);
        // Runs again now that the row lists and labels exist.
        ShowPlatform(Platform, existing?.Authentication ?? DefaultAuthentication(Platform));

        StackPanel panel = new() { Margin = new Thickness(20), Spacing = 12 };
        panel.Children.Add(grid);
        panel.Children.Add(_error);
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { _connect, cancel } });
        Content = panel;
        // Posting at Input priority moves focus once the window is up; when editing, focus goes to
        // the password, since the other fields are already filled.
        Opened += (_, _) => Dispatcher.UIThread.Post(
            () => (existing is null ? _host : _password).Focus(), DispatcherPriority.Input);
    }

    internal ComboBox PlatformBox => _platform;
    internal TextBox HostBox => _host;
    internal TextBox PortBox => _port;
    internal TextBox UserBox => _user;
    internal TextBox PasswordBox => _password;
    internal TextBox DatabaseBox => _database;
    internal TextBox ServiceBox => _service;
    internal ComboBox AuthenticationBox => _authentication;
    internal CheckBox TrustBox => _trust;
    internal CheckBox RememberBox => _remember;
    internal TextBox FileBox => _file;
    internal CheckBox ReadOnlyBox => _readOnly;
    internal void ChooseNewFileForTest(string path) // the state Browse… New… leaves, without the save dialog
    {
        _file.Text = path;
        _creating = path;
    }

    /// <summary>
    /// A control inside a StackPanel counts only if that panel is visible too, so host and port
    /// read as hidden once the host row is hidden.
    /// </summary>
    internal static bool IsShown(Control control) =>
        control.IsVisible && (control.Parent is not StackPanel panel || panel.IsVisible);
    /// <summary>
    /// Null while no error is showing.
    /// </summary>
    internal string Error => _error.IsVisible ? _error.Text : null;
    internal Task ConnectAsyncForTest() => ConnectAsync();

    /// <summary>The connection the user described, or null if they cancelled.</summary>
    public static async Task<ConnectResult> ShowAsync(Window owner, DatabaseConnection existing = null, string password = null)
    {
        ConnectDialog dialog = new(existing, password);
        await dialog.ShowDialog(owner);
        return dialog._result;
    }

    /// <summary>
    /// Maps the combo index back into Supported, which relies on the items having been built from
    /// that same sequence in the same order; index -1 falls back to the first.
    /// </summary>
    private DatabasePlatform Platform => DatabaseDrivers.Supported.ElementAt(Math.Max(0, _platform.SelectedIndex));

    /// <summary>
    /// SQL Server gets empty text so its port can be left blank; ConnectAsync then sends port 0.
    /// </summary>
    private static string PortText(IDatabaseDriver driver) =>
        driver.Platform == DatabasePlatform.SqlServer ? "" : driver.DefaultPort.ToString(CultureInfo.InvariantCulture);

    /// The ways a server can check who signs in: most only check a user and a password, while
    /// SQL Server may defer to Windows.
    private static IReadOnlyList<(DatabaseAuthentication Value, string Label)> Authentications(DatabasePlatform platform) =>
        platform == DatabasePlatform.SqlServer
            ? [(DatabaseAuthentication.Windows, "Windows Authentication"),
               (DatabaseAuthentication.Password, "SQL Server Authentication")]
            : [(DatabaseAuthentication.Password, "User name and password")];

    private static DatabaseAuthentication DefaultAuthentication(DatabasePlatform platform) => Authentications(platform)[0].Value;

    /// <summary>
    /// Index -1 becomes 0; an index past the list's end yields the default tuple.
    /// </summary>
    private DatabaseAuthentication Authentication => Authentications(Platform).ElementAtOrDefault(Math.Max(0, _authentication.SelectedIndex)).Value;

    private void ShowPlatform(DatabasePlatform platform, DatabaseAuthentication authentication)
    {
        // For SQLite the server rows, service row and trust row are hidden, and the method returns
        // before touching authentication, so the choices for the last server type stay in place.
        bool sqlite = platform == DatabasePlatform.Sqlite;
        foreach (Control control in _serverRows)
        {
            control.IsVisible = !sqlite;
        }
        foreach (Control control in _fileRows)
        {
            control.IsVisible = sqlite;
        }
        if (sqlite)
        {
            if (_serviceLabel is not null)
            {
                _serviceLabel.IsVisible = false; // the SID row is Oracle's alone
            }
            _service.IsVisible = false;
            return;
        }
        IReadOnlyList<(DatabaseAuthentication Value, string Label)> authentications = Authentications(platform);
        _authentication.ItemsSource = authentications.Select(c => c.Label).ToList();
        // FindIndex gives -1 when the platform doesn't offer the requested kind, such as Windows
        // on a non-SQL Server type, and the clamp then picks the first choice.
        _authentication.SelectedIndex = Math.Max(0, authentications.ToList().FindIndex(c => c.Value == authentication));
        // A single choice is shown but cannot be changed.
        _authentication.IsEnabled = authentications.Count > 1;
        _trust.IsVisible = platform == DatabasePlatform.SqlServer;
        bool oracle = platform == DatabasePlatform.Oracle;
        _service.IsVisible = oracle;
        if (_serviceLabel is not null)
        {
            _serviceLabel.IsVisible = oracle;
        }
        if (_databaseLabel is not null)
        {
            _databaseLabel.Content = oracle ? "_Schema:" : "_Database:";
        }
        _port.PlaceholderText = platform == DatabasePlatform.SqlServer ? "default" : null;
        ShowAuthentication();
    }

    private void ShowAuthentication()
    {
        // With Windows, the user and password boxes are disabled and the user box shows the
        // session's DOMAIN\name.
        bool password = Authentication == DatabaseAuthentication.Password;
        _user.IsEnabled = _password.IsEnabled = password;
        _remember.IsEnabled = password && CredentialStore.IsAvailable;
        if (!password) // windows says whose session it is; no other field applies
        {
            _user.Text = Environment.UserDomainName + "\\" + Environment.UserName;
        }
        else if (_user.Text?.Contains('\\') == true)
        {
            // Back on password sign-in, a name holding a backslash is taken to be the Windows one
            // and gives way to the driver's default user; any other typed name is kept.
            _user.Text = DatabaseDrivers.For(Platform).DefaultUser;
        }
    }

    /// <summary>Chooses the database file; for New…, one that doesn't exist yet, to be made on connecting.</summary>
    private async Task BrowseAsync(bool create)
    {
        IStorageProvider provider = StorageProvider;
        FilePickerFileType[] types =
        [
            new FilePickerFileType("SQLite databases") { Patterns = ["*.db", "*.sqlite", "*.sqlite3", "*.db3"] },
            new FilePickerFileType("All files") { Patterns = ["*"] },
        ];
        string chosen;
        if (create)
        {
            IStorageFile file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "New SQLite Database", SuggestedFileName = "database.db", DefaultExtension = "db",
                FileTypeChoices = types,
            });
            // A cancelled picker or a file with no local path leaves chosen null, and the method
            // returns without changing anything.
            chosen = file?.TryGetLocalPath();
        }
        else
        {
            IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Open SQLite Database", FileTypeFilter = types,
            });
            chosen = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        }
        if (chosen is null)
        {
            return;
        }
        // Setting the text fires the TextChanged handler, which clears an earlier pick that
        // differs; the next line then records this one.
        _file.Text = chosen;
        _creating = create ? chosen : null; // only what the user asked to make
        if (create)
        {
            _readOnly.IsChecked = false; // a database that is yet to be made can't be opened read-only
        }
    }

    private async Task ConnectAsync()
    {
        DatabasePlatform platform = Platform;
        IDatabaseDriver driver = DatabaseDrivers.For(platform);
        if (platform == DatabasePlatform.Sqlite)
        {
            await ConnectFileAsync(driver);
            return;
        }
        string host = (_host.Text ?? "").Trim();
        if (host.Length == 0)
        {
            ShowError("Enter the server's name or address.");
            return;
        }
        int port = 0;
        // SQL Server with a blank port skips parsing and keeps port 0. NumberStyles.None rejects
        // signs and surrounding spaces, so " 1433" and "+1" fail, while "70000" parses but falls
        // outside the range.
        if (platform != DatabasePlatform.SqlServer || !string.IsNullOrWhiteSpace(_port.Text))
        {
            if (!int.TryParse(_port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port is < 1 or > 65535)
            {
                ShowError("The port is a number from 1 to 65535.");
                return;
            }
        }
        DatabaseConnection connection = new()
        {
            Id = _id, Platform = platform, Host = host, Port = port,
            User = (_user.Text ?? "").Trim(),
            Database = string.IsNullOrWhiteSpace(_database.Text) ? null : _database.Text.Trim(),
            ServiceName = platform == DatabasePlatform.Oracle && !string.IsNullOrWhiteSpace(_service.Text) ? _service.Text.Trim() : null,
            RememberPassword = Authentication == DatabaseAuthentication.Password && _remember.IsChecked == true,
            Authentication = Authentication,
            TrustServerCertificate = platform == DatabasePlatform.SqlServer && _trust.IsChecked == true,
        };
        string password = connection.UsesPassword ? _password.Text ?? "" : ""; // a sign-in without a password sends none
        _error.IsVisible = false;
        _connect.IsEnabled = false;
        _connect.Content = "Connecting…";
        // Each attempt gets a new source, so Cancel stops only the current attempt.
        _connecting = new CancellationTokenSource();
        try
        {
            // The opened connection is disposed once the version is read; the result carries the
            // settings, password and version, not a live connection.
            await using System.Data.Common.DbConnection opened = await driver.OpenAsync(connection, password, null, _connecting.Token);
            string version = await driver.ServerVersionAsync(opened, _connecting.Token);
            _result = new ConnectResult(connection, password, version);
            // _result is set before Close, so ShowAsync returns it. A cancelled attempt shows no
            // error, because Cancel has already closed the window.
            Close();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowError("Cannot connect to " + connection.ServerName + ".\n" + ex.Message);
        }
        finally
        {
            // Runs even after Close, which leaves the button ready if the dialog stays open after
            // a failure.
            _connect.IsEnabled = true;
            _connect.Content = "_Connect";
        }
    }

    /// <summary>Opens a SQLite database file; only the file New… chose is created.</summary>
    private async Task ConnectFileAsync(IDatabaseDriver driver)
    {
        string path = (_file.Text ?? "").Trim();
        if (path.Length == 0)
        {
            ShowError("Choose the database file: Browse… for one, or New… to create one.");
            return;
        }
        // Full paths make a relative entry compare equal to the picked path; the comparison is
        // ordinal, so a different letter case does not count as the picked file.
        path = Path.GetFullPath(path);
        bool creating = _creating is not null && string.Equals(Path.GetFullPath(_creating), path, StringComparison.Ordinal);
        // Any path not picked with New… must already exist, so a typo is reported instead of
        // creating a stray database.
        if (!creating && !File.Exists(path))
        {
            ShowError("There's no file at " + path + ". Use New… to create a database there.");
            return;
        }
        // A file being created is never opened read-only, whatever the checkbox says.
        DatabaseConnection connection = new()
        {
            Id = _id, Platform = DatabasePlatform.Sqlite, Host = path, User = "", // a SQLite file has no sign-in
            ReadOnly = !creating && _readOnly.IsChecked == true,
            CreateFile = creating, // the file is made on connecting, after the path's been checked
        };
        _error.IsVisible = false;
        _connect.IsEnabled = false;
        _connect.Content = "Opening…";
        _connecting = new CancellationTokenSource();
        try
        {
            await using (var opened = await driver.OpenAsync(connection, "", null, _connecting.Token))
            {
                string version = await driver.ServerVersionAsync(opened, _connecting.Token);
                // The returned details have CreateFile cleared, so they don't ask for the file to
                // be created again.
                _result = new ConnectResult(connection with { CreateFile = false }, "", version);
                Close();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Describe can return null, and then the raw exception message is shown.
            ShowError("Cannot open " + Path.GetFileName(path) + ".\n" + (driver.Describe(ex)?.Message ?? ex.Message));
        }
        finally
        {
            _connect.IsEnabled = true;
            _connect.Content = "_Connect";
        }
    }

    /// <summary>
    /// The message stays visible until the next attempt hides it.
    /// </summary>
    private void ShowError(string message)
    {
        _error.Text = message;
        _error.IsVisible = true;
    }
}
