using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Studio;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views;

/// <summary>The integrated terminal: one tab per shell, each a pseudo-terminal (Iciclecreek.Avalonia.Terminal). The
/// shell starts in the open workspace; the picker in the toolbar chooses which shell the next tab opens, and each tab can
/// be killed on its own. Shell choice, font size and scrollback come from the settings.</summary>
internal sealed class TerminalView : DockPanel
{
    private readonly SettingsStore _settings;
    private readonly Func<string?> _workspaceRoot;
    private readonly TabControl _tabs = new();
    private readonly ComboBox _shellPicker = new() { MinWidth = 160, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
    private readonly TextBlock _empty = new() { Text = "No terminal is running. Choose a shell and press New.", Margin = new Thickness(12), Opacity = 0.7 };
    private IReadOnlyList<ShellChoice> _shells = [];
    private bool _dark;
    private int _created;

    public TerminalView(SettingsStore settings, Func<string?> workspaceRoot)
    {
        _settings = settings;
        _workspaceRoot = workspaceRoot;

        var toolbar = new ToolWindowToolbar(icon => MenuIcons.Create(icon));
        toolbar.AddItem(_shellPicker);
        toolbar.AddAction("add", "New", "Start a new terminal with the shell chosen").Click += (_, _) => NewSession();
        toolbar.AddAction("stop", "Kill", "Close the current terminal and end its process").Click += (_, _) => CloseSession(_tabs.SelectedItem as TabItem);
        DockPanel.SetDock(toolbar, global::Avalonia.Controls.Dock.Top);
        Children.Add(toolbar);

        Children.Add(_empty);
        Children.Add(_tabs);

        _tabs.SelectionChanged += (_, _) => FocusCurrent();

        RefreshShells();
        UpdateEmpty();
    }

    public bool HasSessions => _tabs.Items.Count > 0;

    /// <summary>Re-lists the shells found on this machine.</summary>
    public void RefreshShells()
    {
        _shells = Shells.Detect();
        _shellPicker.ItemsSource = _shells.Select(s => s.Name).ToList();
        var chosen = Shells.Default(_shells, _settings.Current.Terminal.Shell);
        // A saved shell missing from the list gives FindIndex -1, which Math.Max turns into 0, the
        // first shell; only a null default leaves nothing selected.
        _shellPicker.SelectedIndex = chosen == null ? -1 : Math.Max(0, _shells.ToList().FindIndex(s => s.Path == chosen.Path));
    }

    /// <summary>Starts a new session with the shell selected in the toolbar, in the open workspace.</summary>
    public void NewSession()
    {
        // The index can be -1 or past the end after a refresh shrinks the list, so it falls back
        // to the settings default; null means no shell at all.
        var choice = _shellPicker.SelectedIndex is >= 0 and var i && i < _shells.Count ? _shells[i] : Shells.Default(_shells, _settings.Current.Terminal.Shell);
        if (choice == null) { _empty.Text = "No shell was found."; return; }
        var folder = _workspaceRoot();
        // A workspace folder that no longer exists falls back to the user's profile folder.
        var directory = folder != null && Directory.Exists(folder) ? folder : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The counter is shared by every shell and never goes back down, so titles stay unique: A,
        // then B, then A again gives "A 1", "B 2", "A 3".
        Start($"{choice.Name} {++_created}", choice.Path, [.. choice.Arguments], directory, null);
    }

    /// <summary>Runs a command in a terminal of its own: a finished run of the same command has its tab closed first,
    /// then a new one opens and the process starts in the given folder.</summary>
    public void RunCommand(string title, string fileName, IReadOnlyList<string> arguments, string directory, IReadOnlyDictionary<string, string>? environment)
    {
        // Only a finished run with the same title is replaced; if that run is still live it stays
        // open, and a second tab with the same title is added beside it.
        var previous = _tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.Tag is string s && s == title && t.Content is Iciclecreek.Terminal.TerminalControl { IsLive: false });
        if (previous != null) CloseSession(previous);
        if (OperatingSystem.IsWindows())
        {
            // A .cmd/.bat file isn't an executable the pty can start directly, so such wrappers are run through the
            // command processor.
            var kind = Path.GetExtension(fileName);
            if (kind is null) { }
            else if (kind.Equals(".cmd", StringComparison.OrdinalIgnoreCase) || kind.Equals(".bat", StringComparison.OrdinalIgnoreCase))
            {
                // /d skips the command processor's AutoRun and /c ends it once the command
                // finishes, so build.cmd -x runs as ComSpec /d /c build.cmd -x.
                var wrapped = new List<string> { "/d", "/c", fileName };
                wrapped.AddRange(arguments);
                arguments = wrapped;
                fileName = Environment.GetEnvironmentVariable("ComSpec") ?? "cmd.exe";
            }
        }
        Start(title, fileName, arguments, directory, environment);
    }

    /// <summary>The real work: one tab wrapping a pty-backed terminal and a button that kills the process and closes the tab.</summary>
    private void Start(string name, string fileName, IReadOnlyList<string> arguments, string directory, IReadOnlyDictionary<string, string>? environment)
    {
        // The caller's entries are copied in after this one, so they can override TERM_PROGRAM.
        var env = new Dictionary<string, string> { ["TERM_PROGRAM"] = "MelvoDex" };
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) env[key] = value;
        var terminal = new Iciclecreek.Terminal.TerminalControl
        {
            FontFamily = EditorDocument.EditorFont,
            FontSize = _settings.Current.Terminal.FontSize,
            BufferSize = Math.Clamp(_settings.Current.Terminal.Scrollback, 100, 100000),
            EnvironmentVariables = env,
        };
        ApplyColors(terminal);

        var title = new TextBlock { Text = name, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        var close = new Button
        {
            Content = MenuIcons.Create("close"),
            Padding = new Thickness(2),
            Margin = new Thickness(6, 0, 0, 0),
            Background = global::Avalonia.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
        };
        var tab = new TabItem
        {
            Header = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Children = { title, close } },
            Content = terminal,
            FontSize = 13,
            Tag = name,
        };
        close.Click += (_, _) => CloseSession(tab);
        // The exit handler changes controls, so it is posted to the UI thread. The tab stays open,
        // marked with the exit code.
        terminal.ProcessExited += (_, e) => Dispatcher.UIThread.Post(() =>
        {
            title.Text = $"{name} (exited {e.ExitCode})";
            title.Opacity = 0.6;
        });

        // The tab goes into the tab control before launch, because the control only gets its
        // template once it is shown.
        _tabs.Items.Add(tab);
        _tabs.SelectedItem = tab;
        UpdateEmpty();

        // The process is started once the control has its template, and only once.
        var launched = false;
        // If TemplateApplied fires again, the flag stops a second process from starting. The post
        // lets the template pass finish before launching.
        terminal.TemplateApplied += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (launched) return;
            launched = true;
            // A failed launch keeps the tab open with "(failed)" in its title, and the error goes
            // to the log instead of being thrown.
            try { terminal.LaunchProcess(directory, fileName, [.. arguments]); Log.Write($"Terminal: started {fileName} {string.Join(' ', arguments)} in {directory}"); }
            catch (Exception ex) { title.Text = name + " (failed)"; Log.Write($"Terminal: couldn't start {fileName}: {ex}"); }
            terminal.Focus();
        });
    }

    /// <summary>Kills every running shell (the app is closing).</summary>
    public void KillAll()
    {
        // Snapshot first, since CloseSession removes items from the collection being walked.
        foreach (var tab in _tabs.Items.OfType<TabItem>().ToList()) CloseSession(tab);
    }

    /// <summary>Keeps the terminals in step with the app theme: recolours every open terminal.</summary>
    public void SetDark(bool dark)
    {
        _dark = dark;
        // Only open terminals are recoloured here; later ones read _dark when Start calls
        // ApplyColors.
        foreach (var terminal in _tabs.Items.OfType<TabItem>().Select(t => t.Content).OfType<Iciclecreek.Terminal.TerminalControl>()) ApplyColors(terminal);
    }

    /// <summary>Puts the keyboard focus in the selected terminal, so the caret lands in the prompt without an extra click.</summary>
    public void FocusCurrent()
    {
        // Posted so focus is set after the selection change has been laid out.
        if ((_tabs.SelectedItem as TabItem)?.Content is Iciclecreek.Terminal.TerminalControl terminal)
            Dispatcher.UIThread.Post(() => terminal.Focus());
    }

    private void CloseSession(TabItem? tab)
    {
        if (tab == null) return;
        // Only a live process is killed. A kill that throws is logged, and the tab is still
        // removed.
        if (tab.Content is Iciclecreek.Terminal.TerminalControl terminal && terminal.IsLive)
        {
            try { terminal.Kill(); }
            catch (Exception ex) { Log.Write("Terminal: couldn't end the process: " + ex.Message); }
        }
        _tabs.Items.Remove(tab);
        UpdateEmpty();
        FocusCurrent();
    }

    private void UpdateEmpty()
    {
        // Exactly one of the hint and the tabs is visible.
        _empty.IsVisible = _tabs.Items.Count == 0;
        _tabs.IsVisible = _tabs.Items.Count > 0;
    }

    /// <summary>Background, text, cursor and selection colours for the light or dark theme; the cursor takes the text colour.</summary>
    private void ApplyColors(Iciclecreek.Terminal.TerminalControl terminal)
    {
        (Color background, Color foreground, Color selection, Color cursor) theme = _dark
            ? (Color.Parse("#1E1E1E"), Color.Parse("#CCCCCC"), Color.Parse("#66264F78"), Color.Parse("#CCCCCC"))
            : (Color.Parse("#FFFFFF"), Color.Parse("#1E1E1E"), Color.Parse("#66ADD6FF"), Color.Parse("#1E1E1E"));
        terminal.Background = new SolidColorBrush(theme.background);
        terminal.Foreground = new SolidColorBrush(theme.foreground);
        terminal.CursorColor = theme.cursor;
        terminal.SelectionBrush = new SolidColorBrush(theme.selection);
    }
}
