/*
 * Holds the publish target chosen in the UI: a read-only server box with an Edit button, a
 * database name box, and the picked connection and password. Edit opens the connect dialog, passes
 * the result to the caller's callback, then applies it through Set, which raises Changed.
 * TargetAsync turns this state into a DeploymentTarget and reopens the dialog when there is no
 * connection or password. For SQLite connections the database is fixed to "main" and the box is
 * read-only.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace TordaTia.Plugin.Database;

/// <summary>The target row: the server picker, the target database, and the
/// connection currently targeted.</summary>
internal sealed class TargetSelector
{
    private readonly Window _owner;
    private readonly ConnectionStore _store;
    private readonly Func<ConnectResult, Task> _connected;
    private readonly TextBox _server = new()
    {
        IsReadOnly = true,
        MinWidth = 300,
        PlaceholderText = "<choose a server>",
    };
    private readonly Button _edit = new() { Content = "_Edit…", MinWidth = 70,
        HorizontalContentAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Password returned by the dialog. It takes precedence over the connection's stored password.
    /// </summary>
    private string? _password;

    public TargetSelector(Window owner, ConnectionStore store, Func<ConnectResult, Task> connected)
    {
        _owner = owner;
        _store = store;
        _connected = connected;
        _edit.Click += async (_, _) => await EditAsync();
        Server = new DockPanel
        {
            Children = { _edit, _server },
        };
        // _server is the last child, so it fills the space left beside the right-docked button.
        DockPanel.SetDock(_edit, Dock.Right);
        _edit.Margin = new Thickness(8, 0, 0, 0);
    }

    public Control Server { get; }
    public TextBox Database { get; } = new();

    /// <summary>The connection the user picked. Null until one is picked.</summary>
    public DatabaseConnection? Connection { get; private set; }
    public event Action? Changed;

    public void Set(DatabaseConnection? connection, string? password = null)
    {
        Connection = connection;
        _password = password;
        var sqlite = connection?.Platform == DatabasePlatform.Sqlite;
        // For SQLite the box shows the directory of Host. Other platforms show the user.
        _server.Text = connection is null
            ? ""
            : sqlite
                ? connection.ServerName + " (" + Path.GetDirectoryName(connection.Host) + ")"
                : connection.ServerName + " (" + connection.User + ")";
        if (sqlite)
        {
            Database.Text = "main";
        }
        else if (Database.Text == "main" && Database.IsReadOnly)
        {
            Database.Text = "";
        }
        Database.IsReadOnly = sqlite;
        Changed?.Invoke();
    }

    private async Task<bool> EditAsync()
    {
        var result = await ConnectDialog.ShowAsync(_owner, Connection, PasswordOf(Connection));
        if (result is null)
        {
            return false;
        }
        // The callback is awaited before Set, so the caller handles the result before the UI
        // changes and Changed fires.
        await _connected(result);
        Set(result.Connection, result.Password);
        // A name already entered is kept. The connection's default database only fills a blank
        // box.
        if (string.IsNullOrWhiteSpace(Database.Text))
        {
            Database.Text = result.Connection.Database ?? Database.Text;
        }
        return true;
    }

    private string? PasswordOf(DatabaseConnection? connection) => connection is null ? null : _password ?? connection.StoredPassword();

    /// <summary>The target sql is published to; opens the connection dialog if
    /// no connection has been picked yet.</summary>
    public async Task<DeploymentTarget?> TargetAsync(Action<string> error)
    {
        // With no connection yet, a cancelled dialog aborts with null.
        if (Connection is null && !await EditAsync())
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(Database.Text))
        {
            error("Enter the target database's name.");
            Database.Focus();
            return null;
        }
        var password = PasswordOf(Connection);
        // When the password is still null, a second dialog is opened. Cancelling it returns null.
        if (password is null)
        {
            // Neither the dialog nor the connection store holds a password.
            if (!await EditAsync())
            {
                return null;
            }
            // Set inside EditAsync stored the dialog's password in _password.
            password = _password;
        }
        return new DeploymentTarget(Connection!, password,
            Connection!.Platform == DatabasePlatform.Sqlite ? "main" : Database.Text.Trim());
    }

    public void Load(PublishProfile profile, DatabasePlatform platform)
    {
        // When no stored connection matches the profile, the current connection stays as it is.
        var match = PublishProfile.MatchConnection(profile.TargetConnectionString, _store.Load(), platform);
        if (match is not null)
        {
            Set(match);
        }
        if (Connection?.Platform != DatabasePlatform.Sqlite)
        {
            // A profile without a database name leaves the current text. SQLite skips this and
            // keeps "main".
            Database.Text = profile.TargetDatabaseName ?? Database.Text;
        }
    }
}
