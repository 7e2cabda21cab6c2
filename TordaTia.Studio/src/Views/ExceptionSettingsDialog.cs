using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Core;
using TordaTia.Studio.Services.Debugging;

namespace TordaTia.Studio.Views;

/// <summary>
/// "Stop the program when..." — every exception filter the running adapters
/// advertise, grouped by debugger, one checkbox each. These are the same
/// settings under every IDE (Visual Studio calls them Debug > Windows > Exception
/// Settings) and they decide what trapping actually means: which exceptions stop
/// the program rather than surfacing as plain results.
///
/// The adapters only advertise their filters once one of them is running, so the
/// intended order is: start debugging, pause where it suits, open this dialog.
/// An empty dialog means there is nothing to configure yet, and it says so.
/// </summary>
internal sealed class ExceptionSettingsDialog : Window
{
    /// <summary>
    /// Only the OK button sets this, so Cancel, Escape or closing the window leaves every filter as
    /// it was.
    /// </summary>
    private bool _accepted;
    /// <summary>
    /// Each box keeps its debugger and filter id, so the choices can be read back after the window
    /// has closed.
    /// </summary>
    private readonly List<(string Debugger, string Filter, CheckBox Box)> _boxes = new();

    private ExceptionSettingsDialog(DebugService debug)
    {
        Title = "Exception Settings";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 6 };
        panel.Children.Add(new TextBlock { Text = "Stop the program when:", FontWeight = FontWeight.SemiBold });

        if (debug.KnownExceptionFilters.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Each debugger lists its exception options when it first runs. Start debugging once (F5), then come back here.",
                Opacity = 0.7,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }

        // Groups sort by display name, and unlisted debuggers sort by their raw id. When nothing
        // is known, this adds nothing and only the hint above shows.
        foreach (var (debugger, filters) in debug.KnownExceptionFilters.OrderBy(
                     k => Names.GetValueOrDefault(k.Key, k.Key)))
        {
            panel.Children.Add(new TextBlock
            {
                Text = Names.GetValueOrDefault(debugger, debugger),
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 8, 0, 0),
            });

            var active = debug.ExceptionFiltersFor(debugger);
            foreach (var filter in filters)
            {
                var box = new CheckBox
                {
                    Content = filter.Label,
                    // Show what is in force now, not what the adapter defaults do.
                    IsChecked = active.Contains(filter.Filter),
                    Margin = new Thickness(8, 0, 0, 0),
                };
                if (!string.IsNullOrEmpty(filter.Description))
                    ToolTip.SetTip(box, filter.Description);
                _boxes.Add((debugger, filter.Filter, box));
                panel.Children.Add(box);
            }
        }

        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => { _accepted = true; Close(); };
        cancel.Click += (_, _) => Close();

        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { ok, cancel },
        });

        Content = panel;
        Dialogs.FocusWhenShown(this, ok);
    }

    public static async Task ShowAsync(Window owner, DebugService debug)
    {
        var dialog = new ExceptionSettingsDialog(debug);
        await dialog.ShowDialog(owner);
        // Nothing is applied unless the dialog was confirmed.
        if (!dialog._accepted) return;

        // Every debugger with boxes gets a call, even one with none checked, which sends an empty
        // list. Debuggers are applied one after another, so an exception stops those after it.
        foreach (var group in dialog._boxes.GroupBy(b => b.Debugger))
        {
            var enabled = group.Where(b => b.Box.IsChecked == true)
                               .Select(b => b.Filter).ToList();
            await debug.SetExceptionFiltersAsync(group.Key, enabled);
        }
    }

    /// <summary>
    /// Debuggers missing here show under their raw id.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new()
    {
        ["python"] = "Python (debugpy)",
        ["coreclr"] = ".NET (netcoredbg)",
        ["java"] = "Java (java-debug)",
    };
}
