using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// Atak's "Allow Changes" prompt. There is exactly one way to give
/// permission: nothing changes until this is shown and allowed, and a
/// visible, reachable lock takes it back. See the agent-runtime spec
/// ("Locked by default, pushed back explicitly"), and section 2b for the
/// shell's risk notice: a command is a process, and this does not sandbox it.
/// </summary>
internal sealed class UnlockAgentDialog : Window
{
    /// <summary>The choices offered for how long the unlock lasts.</summary>
    internal static readonly IReadOnlyList<(string Label, TimeSpan? Length, bool UntilTurnEnds)>
        Lengths =
        [
            ("15 minutes", TimeSpan.FromMinutes(15), false),
            ("1 hour", TimeSpan.FromHours(1), false),
            ("4 hours", TimeSpan.FromHours(4), false),
            ("This chat only", null, true),
            ("Until I lock it", null, false),
        ];

    private readonly CheckBox _edit;
    private readonly CheckBox _delete;
    private readonly CheckBox _run;
    private readonly CheckBox _ask;
    private readonly TextBlock _runWarning;
    private readonly ComboBox _length;
    /// <summary>
    /// Set only by the Allow click. It stays null for Cancel, Escape or closing the window.
    /// </summary>
    private AgentUnlock? _result;

    internal CheckBox EditBox => _edit;
    internal CheckBox DeleteBox => _delete;
    internal CheckBox RunBox => _run;
    internal CheckBox AskBox => _ask;
    internal ComboBox LengthBox => _length;
    internal Button AllowButton => _allow;

    private readonly Button _allow;

    /// <summary>
    /// Private, so the dialog is only built and shown through ShowAsync.
    /// </summary>
    private UnlockAgentDialog(string agent, string? caveat)
    {
        _edit = new CheckBox { Content = "_Create and edit files in the project" };
        _delete = new CheckBox { Content = "_Delete files in the project" };
        _run = new CheckBox { Content = "_Run commands in the project folder" };
        // It starts ticked and disabled, and becomes editable only while Run is ticked.
        _ask = new CheckBox
        {
            Content = "Ask _before each command",
            IsChecked = true,
            IsEnabled = false,
            Margin = new Thickness(28, 0, 0, 0),
        };
        // Hidden until Run is ticked. The same handler that enables the ask box shows it.
        _runWarning = new TextBlock
        {
            Text =
                "A command isn't kept inside the project: it can do anything "
                + "you can on this computer, including reading and changing "
                + "files anywhere.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DarkOrange,
            Margin = new Thickness(28, 0, 0, 0),
            IsVisible = false,
        };
        // The items are the labels of Lengths in the same order, so a selected index maps straight
        // back to its entry. Reordering one without the other would mismatch them.
        _length = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = Lengths.Select(l => l.Label).ToList(),
            SelectedIndex = 0,
        };

        Title = "Allow Changes";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var allow = new Button { Content = "_Allow", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
        // Cancel is both the Escape and the Enter button, so a stray keypress never grants
        // anything; only clicking Allow, or its access key, does.
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, IsDefault = true, HorizontalContentAlignment = HorizontalAlignment.Center };
        _allow = allow;

        // A command is a process, and a process is not "inside the project": a
        // notice on the same row as the box would be missed, so it's placed
        // under it, where it shows the moment the box ticks.
        _run.IsCheckedChanged += (_, _) => _ask.IsEnabled = _runWarning.IsVisible = _run.IsChecked ?? false;
        allow.Click += (_, _) =>
        {
            // A null IsChecked counts as unticked. If nothing is ticked, the result still comes
            // back with AgentAbilities.None.
            var abilities = (_edit.IsChecked ?? false ? AgentAbilities.Edit : AgentAbilities.None)
                            | (_delete.IsChecked ?? false ? AgentAbilities.Delete : AgentAbilities.None)
                            | (_run.IsChecked ?? false ? AgentAbilities.Run : AgentAbilities.None);
            // SelectedIndex is -1 when nothing is selected, so clamping to 0 falls back to the
            // first entry, "15 minutes", rather than indexing out of range.
            var (_, length, untilTurnEnds) = Lengths[Math.Max(0, _length.SelectedIndex)];
            _result = new AgentUnlock(
                abilities,
                length,
                untilTurnEnds,
                AskBeforeCommands: _ask.IsChecked != false);
            // _result is assigned before closing, so it is already set when ShowDialog's task
            // completes in ShowAsync.
            Close();
        };
        cancel.Click += (_, _) => Close();

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new Label { Content = "_For:", Target = _length, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(0) },
                _length,
            },
        };

        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 10,
            MaxWidth = 440,
            Children =
            {
                new TextBlock
                {
                    // Asked as a question, and worded as what it does, not as "set".
                    Text = $"Allow {agent} to make changes on your system?",
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text =
                        "It can only read the project until you allow more. File changes "
                        + "stay inside the open project, and never touch files that may hold "
                        + "secrets, build output, version control or what .agentignore "
                        + "excludes. A file open in the editor is changed there, unsaved, so "
                        + "you can undo it.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.75,
                },
                // Only when what it allows is worse than what this window promises,
                // so it names the real measure in place rather than hushing it.
                new TextBlock
                {
                    Text = "These limits are for Agent Explorer's tools. " + caveat,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Brushes.DarkOrange,
                    IsVisible = caveat != null,
                },
                _edit,
                _delete,
                _run,
                _ask,
                _runWarning,
                row,
                new TextBlock
                {
                    Text = "It locks again when the time is up, and whenever you click the lock.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.75,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children = { allow, cancel },
                },
            },
        };
    }

    /// <summary>
    /// Shows the prompt modally over owner. It returns null unless the user clicked Allow.
    /// </summary>
    public static async Task<AgentUnlock?> ShowAsync(
        Window owner,
        string agent,
        string? caveat = null)
    {
        var dialog = new UnlockAgentDialog(agent, caveat);
        await dialog.ShowDialog(owner);
        return dialog._result;
    }
}
