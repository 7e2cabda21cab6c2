/*
 * A modal window collects a cache server's address, kind, credentials and options, checks them,
 * and connects before closing. ShowAsync builds the dialog, waits for it to close and returns the
 * session stored in _result, which is set only when a connection succeeds. Picking a kind runs
 * ShowKind, which shows or hides the extra rows, updates the hint and may swap the port. Pressing
 * Connect runs ConnectAsync, which validates the boxes in order, builds a CacheConnection and a
 * CacheSession, and keeps the dialog open with an error message if anything fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TordaTia.Plugin.Cache
{
	/// <summary>
	/// Asks where to connect, and connects there.
	/// </summary>
	internal sealed class CacheConnectDialog : Window
	{
		readonly ComboBox _kind;
		readonly TextBox _moreNodes;
		readonly TextBox _service;
		/// <summary>
		/// Each row array holds a label and its box, filled by the Row helper, so that ShowKind can
		/// hide both together.
		/// </summary>
		readonly Control[] _moreNodesRow;
		readonly Control[] _serviceRow;
		/// <summary>
		/// Assigned only once the grid rows are built, and ShowKind reads it, so the first ShowKind
		/// call must come after that assignment.
		/// </summary>
		Label _moreNodesLabel = null!;
		readonly TextBlock _kindHint;
		readonly TextBox _host;
		readonly TextBox _port;
		readonly TextBox _user;
		readonly TextBox _password;
		readonly CheckBox _remember;
		readonly CheckBox _tls;
		readonly CheckBox _allowChanges;
		readonly TextBlock _error;
		readonly Button _connect;
		readonly string _id;
		/// <summary>
		/// Stays null unless a connection succeeds, so closing the window any other way makes
		/// ShowAsync return null.
		/// </summary>
		CacheSession? _result;
		/// <summary>
		/// Lets the Cancel button stop a connection attempt that is still running.
		/// </summary>
		CancellationTokenSource? _connecting;

		/// <summary>
		/// SelectedIndex is cast straight to CacheServerKind, so this order must match the enum's
		/// values.
		/// </summary>
		static readonly string[] Kinds = new[] { "Server", "Cluster", "Sentinel", "Memcached" };

		CacheConnectDialog(CacheConnection? existing, string? password)
		{
			_kind = new ComboBox { ItemsSource = Kinds, SelectedIndex = 0, MinWidth = 120 };
			_moreNodes = new TextBox { PlaceholderText = "host:port, host:port" };
			_service = new TextBox { PlaceholderText = "mymaster" };
			_moreNodesRow = new Control[2];
			_serviceRow = new Control[2];
			_kindHint = new TextBlock { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
			_host = new TextBox { MinWidth = 240 };
			_port = new TextBox { Width = 70 };
			_user = new TextBox { PlaceholderText = "default" };
			_password = new TextBox { PasswordChar = '•', PlaceholderText = "none" };
			_remember = new CheckBox { Content = "_Remember password" };
			_tls = new CheckBox { Content = "Use _TLS" };
			_allowChanges = new CheckBox { Content = "_Allow changes (editing values, write commands, deleting keys, flushing)" };
			_error = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, MaxWidth = 420, IsVisible = false };
			_connect = new Button { Content = "_Connect", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
			// A reconnect keeps the existing connection's Id, and a new one gets a fresh Id that
			// stays the same across retries.
			_id = existing?.Id ?? CacheConnection.NewId();

			Title = "Connect to Cache Server";
			SizeToContent = SizeToContent.WidthAndHeight;
			CanResize = false;
			ShowInTaskbar = false;
			WindowStartupLocation = WindowStartupLocation.CenterOwner;

			_host.Text = existing?.Host ?? "localhost";
			_port.Text = (existing?.Port ?? 6379).ToString(CultureInfo.InvariantCulture);
			_user.Text = existing?.User ?? "";
			_password.Text = password ?? "";
			_remember.IsChecked = existing?.RememberPassword ?? false;
			_tls.IsChecked = existing?.UseTls ?? false;
			// New connections start with changes off, so they are read-only unless the user ticks
			// the box.
			_allowChanges.IsChecked = existing is not null && !existing.ReadOnly;
			_kind.SelectedIndex = (int)(existing?.Kind ?? CacheServerKind.Server);
			_moreNodes.Text = string.Join(", ", existing?.MoreNodes ?? Array.Empty<string>());
			_service.Text = existing?.ServiceName ?? "";
			if (!CacheCredentials.IsAvailable)
			{
				_remember.IsEnabled = false;
				ToolTip.SetTip(_remember, "This system has no credential store " + CacheHost.ProductName + " can use (on Linux, install libsecret's secret-tool).");
			}

			var cancel = new Button
			{
				Content = "Cancel", MinWidth = 80, IsCancel = true,
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			// Cancels any running connect first, so the attempt ends with
			// OperationCanceledException and _result stays null.
			cancel.Click += (_, _) => { _connecting?.Cancel(); Close(); };
			_connect.Click += async (_, _) => await ConnectAsync();

			var grid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("Auto,*"),
				RowSpacing = 8, ColumnSpacing = 12
			};

			// Each call adds a new auto-sized row definition, so the calls below must go in row
			// order starting from 0. The label's Target makes its underscore access key focus the
			// control.
			Label Row(int row, string label, Control control, Control[]? keep = null)
			{
				grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
				var l = new Label { Content = label, Target = control, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) };
				Grid.SetRow(l, row);
				Grid.SetRow(control, row);
				Grid.SetColumn(control, 1);
				grid.Children.Add(l);
				grid.Children.Add(control);
				if (keep is not null)
					(keep[0], keep[1]) = (l, control);
				return l;
			}

			Row(0, "_Kind:", _kind);
			Row(1, "_Host:", new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 8,
				Children =
				{
					_host,
					new Label { Content = "_Port:", Target = _port, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) },
					_port
				}
			});
			_moreNodesLabel = Row(2, "_More nodes:", _moreNodes, _moreNodesRow);
			Row(3, "_Service name:", _service, _serviceRow);
			Row(4, "_User name:", _user);
			Row(5, "Pass_word:", _password);
			// An empty label still fills column 0, which keeps the check box aligned in column 1.
			Row(6, "", _remember);
			Row(7, "", _tls);
			Row(8, "", _allowChanges);
			_kind.SelectionChanged += (_, _) => ShowKind(true);
			// Passing false keeps the port loaded from an existing connection rather than
			// replacing it with a usual port.
			ShowKind(changed: false);

			Content = new StackPanel
			{
				Margin = new Thickness(20),
				Spacing = 12,
				Children =
				{
					grid,
					_kindHint,
					_error,
					new StackPanel
					{
						Orientation = Orientation.Horizontal, Spacing = 8,
						HorizontalAlignment = HorizontalAlignment.Right,
						Children = { _connect, cancel }
					}
				}
			};

			// Where the keyboard goes depends on whether it's new or a reconnect.
			var focus = existing is null ? _host : _password;
			// Posting at Input priority runs the focus call later on the UI thread, not inside the
			// Opened handler itself.
			Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => focus.Focus(), Avalonia.Threading.DispatcherPriority.Input);
		}

		/// <summary>
		/// A SelectedIndex of -1, meaning nothing is selected, becomes 0, the first kind.
		/// </summary>
		CacheServerKind Kind => (CacheServerKind)Math.Max(0, _kind.SelectedIndex);

		/// <summary>
		/// Which boxes the kind uses. The port box keeps whatever it's holding unless it still holds
		/// one of the usual ports - moving from "Server" to "Sentinel" shouldn't leave 6379.
		/// </summary>
		void ShowKind(bool changed)
		{
			var kind = Kind;
			foreach (var c in _moreNodesRow)
				c.IsVisible = kind is CacheServerKind.Cluster or CacheServerKind.Sentinel;
			foreach (var c in _serviceRow)
				c.IsVisible = kind == CacheServerKind.Sentinel;
			_moreNodesLabel.Content = kind == CacheServerKind.Sentinel ? "_More sentinels:" : "_More nodes:";
			_kindHint.Text = kind switch
			{
				CacheServerKind.Cluster => "A Redis or Valkey Cluster: one node is enough, the others are found; more help if that one is down. Without Allow changes, the connection is read-only.",
				CacheServerKind.Sentinel => "The sentinels are asked where the primary is, and it's followed after a failover. The user and password are the primary's (and the sentinels'). Without Allow changes, the connection is read-only.",
				CacheServerKind.Memcached => "Memcached 1.6 or later. A user and password are for a server started with -Y (SASL isn't supported). Without Allow changes, the connection is read-only.",
				_ => "Redis and Valkey. Without Allow changes, the connection is read-only.",
			};
			// NumberStyles.None rejects signs and spaces. For example, switching from Server to
			// Sentinel with 6379 in the box puts in the Sentinel kind's usual port, while a typed
			// 7000 is left as it is.
			if (changed && int.TryParse(_port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var typed)
				&& typed is (6379 or 11211 or 26379))
				_port.Text = CacheConnection.UsualPortOf(kind).ToString(CultureInfo.InvariantCulture);
		}

		// For tests.
		internal ComboBox KindBox => _kind;
		internal TextBox HostBox => _host;
		internal TextBox PortBox => _port;
		internal TextBox MoreNodesBox => _moreNodes;
		internal TextBox ServiceBox => _service;
		internal TextBox PasswordBox => _password;
		internal CheckBox AllowChangesBox => _allowChanges;
		/// <summary>
		/// True only when both the label and the box of the row are visible.
		/// </summary>
		internal bool ShowsMoreNodes => _moreNodesRow.All(c => c.IsVisible);
		internal bool ShowsService => _serviceRow.All(c => c.IsVisible);
		/// <summary>
		/// Returns null while the error block is hidden, even if it still holds old text.
		/// </summary>
		internal string? Error => _error.IsVisible ? _error.Text : null;

		internal Task ConnectAsyncForTest() => ConnectAsync();

		/// <summary>
		/// Where the user wants to go, already connected, or null for nowhere.
		/// </summary>
		public static async Task<CacheSession?> ShowAsync(Window owner, CacheConnection? existing = null, string? password = null)
		{
			// ShowDialog completes only when the window closes, after a successful connect or a
			// cancel.
			var dialog = new CacheConnectDialog(existing, password);
			await dialog.ShowDialog(owner);
			return dialog._result;
		}

		/// <summary>
		/// Connects the session itself instead of making the caller do it afterwards: a failed
		/// connection says so here, says why, and lets the user fix the address.
		/// </summary>
		async Task ConnectAsync()
		{
			// The checks run in order, and the first failure shows its message and returns without
			// connecting.
			var host = (_host.Text ?? "").Trim();
			if (host.Length == 0)
			{
				ShowError("Enter the server's name or address.");
				return;
			}
			// For example, "0", "70000", "+80" and " 80" are all rejected.
			if (!int.TryParse(_port.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port is < 1 or > 65535)
			{
				ShowError("The port is a number from 1 to 65535.");
				return;
			}
			var kind = Kind;
			var usualPort = CacheConnection.UsualPortOf(kind);
			IReadOnlyList<string> more;
			string? error;
			// These kinds ignore the more-nodes box, even if it holds text while hidden.
			if (kind is CacheServerKind.Server or CacheServerKind.Memcached)
			{
				more = Array.Empty<string>();
				error = null;
			}
			else
				(more, error) = CacheConnection.ParseNodes(_moreNodes.Text, usualPort);
			// Any error from ParseNodes is shown as it is.
			if (error is not null)
			{
				ShowError(error);
				return;
			}
			var service = (_service.Text ?? "").Trim();
			if (kind == CacheServerKind.Sentinel && service.Length == 0)
			{
				ShowError("Enter the service name the sentinels know the primary by (sentinel monitor <name> …).");
				return;
			}
			// The password is not trimmed, and an empty password means none is used.
			var password = _password.Text ?? "";
			var connection = new CacheConnection
			{
				Id = _id,
				Kind = kind,
				MoreNodes = more,
				ServiceName = kind == CacheServerKind.Sentinel ? service : null,
				Host = host,
				Port = port,
				User = string.IsNullOrWhiteSpace(_user.Text) ? null : _user.Text.Trim(),
				UsesPassword = password.Length > 0,
				RememberPassword = password.Length > 0 && (_remember.IsChecked ?? false),
				UseTls = _tls.IsChecked ?? false,
				ReadOnly = !(_allowChanges.IsChecked ?? false),
			};
			// The password goes on the session, not on the CacheConnection.
			var session = new CacheSession(connection) { Password = password };
			_error.IsVisible = false;
			// Disabling the button stops a second attempt from starting while this one runs.
			_connect.IsEnabled = false;
			_connect.Content = "Connecting…";
			_connecting = new CancellationTokenSource();
			try
			{
				await session.ConnectAsync(_connecting.Token);
				_result = session;
				// Only a successful connect closes the window, so after a failure the user can
				// correct the fields and try again.
				Close();
			}
			catch (OperationCanceledException)
			{
				// Cancel: nothing to say.
			}
			catch (Exception exception)
			{
				// Names the server and adds the exception's message, and the dialog stays open.
				ShowError("Cannot connect to " + connection.ServerName + ".\n" + exception.Message);
			}
			finally
			{
				// Runs on every path, including success, so the button is always restored after an
				// attempt.
				_connect.IsEnabled = true;
				_connect.Content = "_Connect";
			}
		}

		/// <summary>
		/// The message stays until the next attempt hides it again just before connecting.
		/// </summary>
		void ShowError(string message)
		{
			_error.Text = message;
			_error.IsVisible = true;
		}
	}
}
