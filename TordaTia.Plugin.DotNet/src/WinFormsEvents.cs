/*
 * Holds read-only lookup tables that describe WinForms event names and their argument types, keyed
 * by the simple type name, and answers three questions from them. For lists a type's events,
 * sorted and with the default event flagged. ArgsOf finds the argument type behind a named event.
 * DelegateOf turns such an argument type into its handler delegate name. Both For and ArgsOf strip
 * a namespace-qualified type down to its last segment before any lookup. Every table uses ordinal,
 * case-sensitive comparison, so "textbox" matches nothing.
 */
namespace TordaTia.Plugin.DotNet;

using TordaTia.Sdk;

/// <summary>
/// The WinForms events catalog: which events a control offers (the designer's ".NET importer"),
/// the default event (double-click target) and the typed args of an existing handler.
/// </summary>
internal static class WinFormsEvents
{
    /// <summary>
    /// Shared argument type names reused throughout the tables; Args is also the value ArgsOf
    /// returns when an event is found nowhere.
    /// </summary>
    private const string Args = "System.EventArgs";
    /// <summary>
    /// Full name of the mouse argument type, used by ControlEvents and the NotifyIcon entry in
    /// Types.
    /// </summary>
    private const string Mouse = "System.Windows.Forms.MouseEventArgs";
    /// <summary>
    /// Full name of the key argument type, shared by KeyDown and KeyUp; KeyPress uses a different
    /// type written inline.
    /// </summary>
    private const string Key = "System.Windows.Forms.KeyEventArgs";
    /// <summary>
    /// Full name of the cancellable argument type, used by Validating, ContextMenuStrip.Opening and
    /// the FileOk events of the two file dialogs.
    /// </summary>
    private const string Cancel = "System.ComponentModel.CancelEventArgs";

    /// <summary>Events common to (nearly) all Control descendants, with their typed args.</summary>
    private static readonly (string Name, string Args)[] ControlEvents =
    [
        ("BackColorChanged", Args),
        ("Click", Args),
        ("DoubleClick", Args),
        ("EnabledChanged", Args),
        ("Enter", Args),
        ("FontChanged", Args),
        ("KeyDown", Key),
        ("KeyPress", "System.Windows.Forms.KeyPressEventArgs"),
        ("KeyUp", Key),
        ("Leave", Args),
        ("MouseClick", Mouse),
        ("MouseDoubleClick", Mouse),
        ("MouseDown", Mouse),
        ("MouseEnter", Args),
        ("MouseHover", Args),
        ("MouseLeave", Args),
        ("MouseMove", Mouse),
        ("MouseUp", Mouse),
        ("Move", Args),
        ("Paint", "System.Windows.Forms.PaintEventArgs"),
        ("Resize", Args),
        ("SizeChanged", Args),
        ("TextChanged", Args),
        ("Validated", Args),
        ("Validating", Cancel),
        ("VisibleChanged", Args),
    ];

    /// <summary>
    /// Own/specific events per type (without inheritance): default event, extra events with their args
    /// and whether the type also includes the common Control events.
    /// </summary>
    private static readonly Dictionary<string, (string Default, (string Name, string Args)[] Own, bool Control)> Types = new(StringComparer.Ordinal)
    {
        ["Form"] = ("Load",
            new (string, string)[] { ("Load", Args), ("Shown", Args), ("Activated", Args), ("Deactivate", Args), ("FormClosing", "System.Windows.Forms.FormClosingEventArgs"), ("FormClosed", "System.Windows.Forms.FormClosedEventArgs") }, true),
        ["UserControl"] = ("Load", new (string, string)[] { ("Load", Args) }, true),
        ["Panel"] = ("Paint", Array.Empty<(string, string)>(), true),
        ["GroupBox"] = ("Enter", Array.Empty<(string, string)>(), true),
        ["LinkLabel"] = ("LinkClicked", new (string, string)[] { ("LinkClicked", "System.Windows.Forms.LinkLabelLinkClickedEventArgs") }, true),
        ["TextBox"] = ("TextChanged", Array.Empty<(string, string)>(), true),
        ["MaskedTextBox"] = ("MaskInputRejected", new (string, string)[] { ("MaskInputRejected", "System.Windows.Forms.MaskInputRejectedEventArgs") }, true),
        ["RichTextBox"] = ("TextChanged", new (string, string)[] { ("SelectionChanged", Args) }, true),
        ["CheckBox"] = ("CheckedChanged", new (string, string)[] { ("CheckedChanged", Args), ("CheckStateChanged", Args) }, true),
        ["RadioButton"] = ("CheckedChanged", new (string, string)[] { ("CheckedChanged", Args) }, true),
        ["ComboBox"] = ("SelectedIndexChanged", new (string, string)[] { ("SelectedIndexChanged", Args), ("SelectedValueChanged", Args), ("DropDown", Args), ("DropDownClosed", Args) }, true),
        ["ListBox"] = ("SelectedIndexChanged", new (string, string)[] { ("SelectedIndexChanged", Args), ("SelectedValueChanged", Args) }, true),
        ["CheckedListBox"] = ("SelectedIndexChanged", new (string, string)[] { ("SelectedIndexChanged", Args), ("ItemCheck", "System.Windows.Forms.ItemCheckEventArgs") }, true),
        ["ListView"] = ("SelectedIndexChanged", new (string, string)[] { ("SelectedIndexChanged", Args), ("ItemActivate", Args), ("ColumnClick", "System.Windows.Forms.ColumnClickEventArgs") }, true),
        ["TreeView"] = ("AfterSelect", new (string, string)[] { ("AfterSelect", "System.Windows.Forms.TreeViewEventArgs"), ("NodeMouseClick", "System.Windows.Forms.TreeNodeMouseClickEventArgs") }, true),
        ["DataGridView"] = ("CellContentClick", new (string, string)[] { ("CellContentClick", "System.Windows.Forms.DataGridViewCellEventArgs"), ("CellClick", "System.Windows.Forms.DataGridViewCellEventArgs"), ("CellValueChanged", "System.Windows.Forms.DataGridViewCellEventArgs"), ("SelectionChanged", Args) }, true),
        ["NumericUpDown"] = ("ValueChanged", new (string, string)[] { ("ValueChanged", Args) }, true),
        ["DomainUpDown"] = ("SelectedItemChanged", new (string, string)[] { ("SelectedItemChanged", Args) }, true),
        ["DateTimePicker"] = ("ValueChanged", new (string, string)[] { ("ValueChanged", Args) }, true),
        ["MonthCalendar"] = ("DateChanged", new (string, string)[] { ("DateChanged", "System.Windows.Forms.DateRangeEventArgs"), ("DateSelected", "System.Windows.Forms.DateRangeEventArgs") }, true),
        ["TrackBar"] = ("Scroll", new (string, string)[] { ("Scroll", Args), ("ValueChanged", Args) }, true),
        ["HScrollBar"] = ("Scroll", new (string, string)[] { ("Scroll", "System.Windows.Forms.ScrollEventArgs"), ("ValueChanged", Args) }, true),
        ["VScrollBar"] = ("Scroll", new (string, string)[] { ("Scroll", "System.Windows.Forms.ScrollEventArgs"), ("ValueChanged", Args) }, true),
        ["TabControl"] = ("SelectedIndexChanged", new (string, string)[] { ("SelectedIndexChanged", Args), ("Selected", "System.Windows.Forms.TabControlEventArgs") }, true),
        ["MenuStrip"] = ("ItemClicked", new (string, string)[] { ("ItemClicked", "System.Windows.Forms.ToolStripItemClickedEventArgs") }, true),
        ["ToolStrip"] = ("ItemClicked", new (string, string)[] { ("ItemClicked", "System.Windows.Forms.ToolStripItemClickedEventArgs") }, true),
        ["StatusStrip"] = ("ItemClicked", new (string, string)[] { ("ItemClicked", "System.Windows.Forms.ToolStripItemClickedEventArgs") }, true),
        ["ToolStripMenuItem"] = ("Click", new (string, string)[] { ("Click", Args), ("CheckedChanged", Args), ("DropDownOpening", Args) }, false),
        ["ToolStripButton"] = ("Click", new (string, string)[] { ("Click", Args), ("CheckedChanged", Args) }, false),
        ["ToolStripLabel"] = ("Click", new (string, string)[] { ("Click", Args) }, false),
        ["ToolStripStatusLabel"] = ("Click", new (string, string)[] { ("Click", Args) }, false),
        ["ToolStripDropDownButton"] = ("Click", new (string, string)[] { ("Click", Args), ("DropDownOpening", Args) }, false),
        ["ToolStripSplitButton"] = ("ButtonClick", new (string, string)[] { ("ButtonClick", Args), ("DropDownOpening", Args) }, false),
        ["ToolStripTextBox"] = ("Click", new (string, string)[] { ("Click", Args), ("TextChanged", Args) }, false),
        ["ToolStripComboBox"] = ("Click", new (string, string)[] { ("Click", Args), ("SelectedIndexChanged", Args) }, false),
        // non-visual components
        ["Timer"] = ("Tick", new (string, string)[] { ("Tick", Args) }, false),
        ["BackgroundWorker"] = ("DoWork", new (string, string)[] { ("DoWork", "System.ComponentModel.DoWorkEventArgs"), ("ProgressChanged", "System.ComponentModel.ProgressChangedEventArgs"), ("RunWorkerCompleted", "System.ComponentModel.RunWorkerCompletedEventArgs") }, false),
        ["ToolTip"] = ("Popup", new (string, string)[] { ("Popup", "System.Windows.Forms.PopupEventArgs") }, false),
        ["NotifyIcon"] = ("MouseDoubleClick", new (string, string)[] { ("Click", Args), ("DoubleClick", Args), ("MouseClick", Mouse), ("MouseDoubleClick", Mouse) }, false),
        ["ContextMenuStrip"] = ("Opening", new (string, string)[] { ("Opening", Cancel), ("ItemClicked", "System.Windows.Forms.ToolStripItemClickedEventArgs") }, false),
        ["BindingSource"] = ("CurrentChanged", new (string, string)[] { ("CurrentChanged", Args), ("ListChanged", "System.ComponentModel.ListChangedEventArgs") }, false),
        ["OpenFileDialog"] = ("FileOk", new (string, string)[] { ("FileOk", Cancel) }, false),
        ["SaveFileDialog"] = ("FileOk", new (string, string)[] { ("FileOk", Cancel) }, false),
        ["FileSystemWatcher"] = ("Changed", new (string, string)[] { ("Changed", "System.IO.FileSystemEventArgs"), ("Created", "System.IO.FileSystemEventArgs"), ("Deleted", "System.IO.FileSystemEventArgs"), ("Renamed", "System.IO.RenamedEventArgs") }, false),
    };

    /// <summary>Non-visual components without publicly observable events (never displayed in the .NET importer).</summary>
    private static readonly HashSet<string> Silent = new(StringComparer.Ordinal) { "ImageList", "ErrorProvider", "HelpProvider", "ColorDialog", "FontDialog", "FolderBrowserDialog" };

    /// <summary>All events of a type (inherited + specific); empty for components without publicly observable events.</summary>
    public static IReadOnlyList<DesignEventInfo> For(string type, bool component)
    {
        // Keeps only the text after the last dot, so "System.Windows.Forms.Timer" becomes "Timer";
        // a name without dots is kept whole.
        string simple = type.Split('.')[^1];
        // Silent types return an empty list whether or not they are components. A component
        // missing from Types also gets an empty list instead of the Click fallback below.
        if (Silent.Contains(simple) || (component && !Types.ContainsKey(simple)))
            return [];

        // A visual type missing from Types, such as "Button", falls back to Click as the default
        // and gets only the common ControlEvents.
        var (defaultEvent, own, hasControl) = Types.GetValueOrDefault(simple, ("Click", Array.Empty<(string Name, string Args)>(), true));
        // Common events are merged ahead of the type's own events, and Distinct keeps each name
        // once. The ordinal sort then orders by character code; since every name starts with a
        // capital, "KeyDown" comes before "KeyPress" and "KeyUp".
        var all = (hasControl ? ControlEvents.Concat(own) : own).Select(e => e.Name).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal);
        // Only the entry whose name equals defaultEvent is flagged. If the default does not appear
        // in the merged list, no entry is flagged.
        return [.. all.Select(name => new DesignEventInfo(name, name == defaultEvent))];
    }

    /// <summary>Typed args of an existing handler (EventName += Node_X -> Node_EventHandler), System.EventArgs fallback.</summary>
    public static string ArgsOf(string type, string eventName)
    {
        // Reduces the type name the same way For does, so both methods accept qualified or simple
        // names.
        string simple = type.Split('.')[^1];
        // The type's own events are checked before the common ones, so a type-specific entry wins
        // when both define the name. FirstOrDefault on a tuple array yields a tuple with a null
        // Name when nothing matches, and the pattern test relies on that. Example:
        // ("System.Windows.Forms.HScrollBar", "Scroll") returns
        // System.Windows.Forms.ScrollEventArgs.
        if (Types.TryGetValue(simple, out var t) && t.Own.FirstOrDefault(e => e.Name == eventName) is { Name: not null } own)
            return own.Args;
        // The Control flag is not consulted here, so the common list is searched even for types
        // marked without Control events. For example, ToolStripButton with "Paint" still resolves
        // to PaintEventArgs.
        var common = ControlEvents.FirstOrDefault(e => e.Name == eventName);
        // An event found in neither list yields System.EventArgs. For example, ("Timer",
        // "MouseMove") misses Timer's own list and then finds MouseEventArgs in the common list.
        return common.Name is null ? Args : common.Args;
    }

    /// <summary>EventArgs-to-delegate naming convention: MouseEventArgs -> MouseEventHandler, EventArgs -> EventHandler.</summary>
    public static string DelegateOf(string args) => args[..^"EventArgs".Length] + "EventHandler";
}
