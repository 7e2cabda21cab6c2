/*
 * Reads Windows Forms designer files, in C# or Visual Basic, into the common design model and
 * provides the toolbox, event and handler services the design surface needs. FormLanguage.For
 * picks the language from the file's extension, and its Read turns InitializeComponent into a
 * FormCode: fields plus a statement list. Parse feeds that list in order through a Builder, which
 * records created controls, property assignments and collection additions, then folds them into a
 * DesignElement tree. Edits to the text are delegated to WinFormsWriter. SetHandler combines the
 * writer with the language's code-file helpers, rewriting both the designer file and the code
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Windows Forms' designer files, in C# and Visual Basic. InitializeComponent is read
/// into the common design model, so the rest of the design surface works on that
/// without knowing it's Windows Forms.
/// </summary>
internal sealed class WinFormsDesign(DesignHost? host = null) : IUiFramework
{
    /// <summary>
    /// The host is optional; without it the design is still parsed and edited, just not rendered.
    /// </summary>
    private readonly DesignHost? _host = host;    // null when no runtime was found

    /// <summary>
    /// The property pattern is false for a null host as well as an unavailable one. Each read
    /// builds a new renderer.
    /// </summary>
    public IDesignRenderer? Renderer => _host is { Available: true }
        ? new WinFormsRenderer(_host) : null;

    public string Id => "winforms";
    public string DisplayName => "Windows Forms";
    public bool CanEdit => true;

    /// <summary>
    /// Stateless; all text rewriting happens in WinFormsWriter, so the same inputs give the same
    /// output.
    /// </summary>
    public string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits)
        => WinFormsWriter.Apply(designFile, text, edits);

    /// <summary>
    /// What the form can be written as. ContextMenuStrip, the timer and the dialogs
    /// are components -- they sit on the form, not in it.
    /// </summary>
    public IReadOnlyList<DesignToolboxItem> Toolbox => ToolboxItems;

    /// <summary>
    /// A component -- it's declared in InitializeComponent but has no place in
    /// the form, so it has no size.
    /// </summary>
    private static DesignToolboxItem Component(string type, string category)
        => new(type, type, DesignControlKind.Other, category, new DesignSize(0, 0)) { IsComponent = true };

    /// <summary>The toolbox, in the Designer's order.</summary>
    private static DesignToolboxItem[] BuildToolbox()
    {
        // These dictionaries are shared instances, handed unchanged to several toolbox items at
        // once.
        var visualStyles = new Dictionary<string, DesignValue> { ["UseVisualStyleBackColor"] = new DesignBool(true) };
        var autoSized = new Dictionary<string, DesignValue> { ["AutoSize"] = new DesignBool(true) };
        // One TabPage item is built and listed twice as the TabControl's Children, so the
        // TabControl item carries two TabPage children.
        var tabPage = Tool("TabPage", "Containers", 192, 74, text: true, properties: visualStyles);
        return [
            Tool("Button", "Common Controls", 75, 23, text: true, properties: visualStyles),
            Tool("CheckBox", "Common Controls", 80, 17, text: true,
                new Dictionary<string, DesignValue> { ["AutoSize"] = new DesignBool(true), ["UseVisualStyleBackColor"] = new DesignBool(true) }),
            Tool("CheckedListBox", "Common Controls", 120, 94),
            Tool("ComboBox", "Common Controls", 121, 23),
            Tool("DateTimePicker", "Common Controls", 200, 23),
            Tool("Label", "Common Controls", 38, 15, text: true, properties: autoSized),
            Tool("LinkLabel", "Common Controls", 60, 15, text: true, properties: autoSized),
            Tool("ListBox", "Common Controls", 120, 94),
            Tool("ListView", "Common Controls", 121, 97),
            Tool("MaskedTextBox", "Common Controls", 100, 23),
            Tool("MonthCalendar", "Common Controls", 227, 162),
            Tool("NumericUpDown", "Common Controls", 120, 23),
            Tool("PictureBox", "Common Controls", 100, 50),
            Tool("ProgressBar", "Common Controls", 100, 23),
            Tool("RadioButton", "Common Controls", 85, 19, text: true,
                new Dictionary<string, DesignValue> { ["AutoSize"] = new DesignBool(true), ["UseVisualStyleBackColor"] = new DesignBool(true) }),
            Tool("RichTextBox", "Common Controls", 100, 96, text: true),
            Tool("TextBox", "Common Controls", 100, 23),
            Tool("TrackBar", "Common Controls", 104, 45),
            Tool("TreeView", "Common Controls", 121, 97),
            Tool("FlowLayoutPanel", "Containers", 200, 100),
            Tool("GroupBox", "Containers", 200, 100, text: true),
            Tool("Panel", "Containers", 200, 100),
            Tool("TabControl", "Containers", 200, 100) with
            { Children = new[] { tabPage, tabPage } },
            Tool("TableLayoutPanel", "Containers", 200, 100),
            Tool("MenuStrip", "Menus & Toolbars", 800, 24),
            Tool("StatusStrip", "Menus & Toolbars", 800, 22),
            Tool("ToolStrip", "Menus & Toolbars", 800, 25),
            Component("ContextMenuStrip", "Menus & Toolbars"),
            Tool("DataGridView", "Data", 240, 150),
            Component("BindingSource", "Data"),
            Component("BackgroundWorker", "Components"),
            Component("ErrorProvider", "Components"),
            Component("HelpProvider", "Components"),
            Component("ImageList", "Components"),
            Component("NotifyIcon", "Components"),
            Component("Timer", "Components"),
            Component("ToolTip", "Components"),
            Component("ColorDialog", "Dialogs"),
            Component("FolderBrowserDialog", "Dialogs"),
            Component("FontDialog", "Dialogs"),
            Component("OpenFileDialog", "Dialogs"),
            Component("SaveFileDialog", "Dialogs"),
        ];
    }

    /// <summary>The common model's kind for each control type.</summary>
    internal static readonly Dictionary<string, DesignControlKind> Kinds = new(StringComparer.Ordinal)
    {
        ["Form"] = DesignControlKind.Window,
        ["UserControl"] = DesignControlKind.ContentControl,
        ["Panel"] = DesignControlKind.ContentControl,
        ["FlowLayoutPanel"] = DesignControlKind.ContentControl,
        ["TableLayoutPanel"] = DesignControlKind.ContentControl,
        ["SplitContainer"] = DesignControlKind.ContentControl,
        ["GroupBox"] = DesignControlKind.HeaderedContentControl,
        ["TabControl"] = DesignControlKind.TabControl,
        ["TabPage"] = DesignControlKind.TabItem,
        ["Button"] = DesignControlKind.Button,
        ["Label"] = DesignControlKind.Label,
        ["LinkLabel"] = DesignControlKind.LinkLabel,
        ["TextBox"] = DesignControlKind.TextBox,
        ["MaskedTextBox"] = DesignControlKind.TextBox,
        ["RichTextBox"] = DesignControlKind.TextBox,
        ["CheckBox"] = DesignControlKind.CheckBox,
        ["RadioButton"] = DesignControlKind.RadioButton,
        ["ComboBox"] = DesignControlKind.ComboBox,
        ["ListBox"] = DesignControlKind.ListBox,
        ["CheckedListBox"] = DesignControlKind.ListBox,
        ["ListView"] = DesignControlKind.ListView,
        ["TreeView"] = DesignControlKind.TreeView,
        ["DataGridView"] = DesignControlKind.DataGrid,
        ["PictureBox"] = DesignControlKind.Image,
        ["ProgressBar"] = DesignControlKind.ProgressBar,
        ["TrackBar"] = DesignControlKind.Slider,
        ["NumericUpDown"] = DesignControlKind.NumericUpDown,
        ["DomainUpDown"] = DesignControlKind.NumericUpDown,
        ["DateTimePicker"] = DesignControlKind.DateCalendar,
        ["MonthCalendar"] = DesignControlKind.DateCalendar,
        ["MenuStrip"] = DesignControlKind.Menu,
        ["ToolStrip"] = DesignControlKind.ToolBar,
        ["StatusStrip"] = DesignControlKind.StatusBar,
        ["ToolStripMenuItem"] = DesignControlKind.MenuItem,
        ["ToolStripButton"] = DesignControlKind.MenuItem,
        ["ToolStripLabel"] = DesignControlKind.MenuItem,
        ["ToolStripStatusLabel"] = DesignControlKind.MenuItem,
        ["ToolStripDropDownButton"] = DesignControlKind.MenuItem,
        ["ToolStripSplitButton"] = DesignControlKind.MenuItem,
        ["ToolStripSeparator"] = DesignControlKind.MenuItem,
        ["ToolStripTextBox"] = DesignControlKind.MenuItem,
        ["ToolStripComboBox"] = DesignControlKind.MenuItem,
        ["HScrollBar"] = DesignControlKind.ScrollBar,
        ["VScrollBar"] = DesignControlKind.ScrollBar,
        ["Splitter"] = DesignControlKind.DockSplitter,
    };

    /// <summary>Components -- not placed, but declared as fields.</summary>
    internal static readonly HashSet<string> Components = new(StringComparer.Ordinal)
    {
        "Container", "Timer", "ToolTip", "ImageList", "ErrorProvider", "HelpProvider",
        "NotifyIcon", "ContextMenuStrip", "BackgroundWorker", "BindingSource",
        "OpenFileDialog", "SaveFileDialog", "FolderBrowserDialog", "ColorDialog",
        "FontDialog", "PrintDialog", "PrintDocument", "PageSetupDialog", "PrintPreviewDialog",
        "FileSystemWatcher", "EventLog", "ComponentResourceManager",
    };

    /// <summary>
    /// Types in this set are also in Components, but Builder.Read drops their creation outright.
    /// They never become controls or components, so later member assignments on them fall back to
    /// the root's properties.
    /// </summary>
    private static readonly HashSet<string> Infrastructure = new(StringComparer.Ordinal)
    {
        "Container", "ComponentResourceManager",
    };

    /// <summary>Collections whose additions are children.</summary>
    private static readonly HashSet<string> ChildCollections = new(StringComparer.Ordinal)
    {
        "Controls", "Items", "TabPages", "DropDownItems",
    };

    /// <summary>
    /// Static initializers run in textual order, and BuildToolbox calls Tool, which reads Kinds.
    /// This field must stay below Kinds, or Kinds would still be null when the toolbox is built.
    /// </summary>
    private static readonly DesignToolboxItem[] ToolboxItems = BuildToolbox();

    /// <summary>
    /// A type missing from Kinds gets DesignControlKind.Other, and a missing property map becomes
    /// an empty one rather than null.
    /// </summary>
    internal static DesignToolboxItem Tool(string type, string category, double width, double height,
        bool text = false, IReadOnlyDictionary<string, DesignValue>? properties = null) => new(
            type, type,
            Kinds.GetValueOrDefault(type, DesignControlKind.Other),
            category, new DesignSize(width, height))
        {
            TextIsName = text,
            Properties = properties ?? new Dictionary<string, DesignValue>(),
        };

    // -------------------------------------------------------------------------
    // finding the two files
    // -------------------------------------------------------------------------

    private static string? DesignSuffix(string path)
        => path.EndsWith(".cs", StringComparison.OrdinalIgnoreCase) ? ".Designer.cs"
            : path.EndsWith(".vb", StringComparison.OrdinalIgnoreCase) ? ".Designer.vb"
            : null;

    /// <summary>
    /// Either file gives the designer file -- the designer itself, or the one
    /// beside the code file -- when it exists.
    /// </summary>
    public string? FindDesignFile(string path)
    {
        // Only .cs and .vb paths have a designer counterpart; anything else yields null.
        var suffix = DesignSuffix(path);
        if (suffix is null) return null;
        // For example, "Main.cs" loses its three-character ".cs" and becomes "Main.Designer.cs". A
        // path already ending in ".Designer.cs" is kept as it is. The suffix test ignores case,
        // but the stripped extension keeps the file's own casing.
        var designer = path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? path
            : path[..^Path.GetExtension(path).Length] + suffix;
        // Both finders return null for a file that isn't on disk, so callers can't tell a missing
        // file from an unsupported extension.
        return File.Exists(designer) ? designer : null;
    }

    public string? FindCodeFile(string designFile)
    {
        var suffix = DesignSuffix(designFile);
        // Only a real designer name qualifies; a plain "Main.cs" passed here returns null.
        if (suffix is null || !designFile.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return null;
        // For example, "Main.Designer.vb" loses ".Designer.vb" and gains ".vb", giving "Main.vb".
        var code = designFile[..^suffix.Length] + Path.GetExtension(designFile);
        return File.Exists(code) ? code : null;
    }

    // -------------------------------------------------------------------------
    // reading the form into the common model
    // -------------------------------------------------------------------------

    public DesignDocument Parse(string designFile, string text)
    {
        var language = FormLanguage.For(designFile);
        var code = language.Read(text);
        // With no InitializeComponent there is still a usable document: an empty 300 by 300 Form
        // carrying one problem message.
        if (code is null)
            return new DesignDocument(new DesignElement("Form", "Form", DesignControlKind.Window,
                new DesignRect(0, 0, 300, 300), new Dictionary<string, DesignValue>(), []))
            { Problems = new[] { "There's no InitializeComponent here." } };

        // Field names use the language's name comparer, the same one the Builder keys its controls
        // by.
        var fields = code.Fields.Select(f => f.Name).ToHashSet(language.Names);
        var builder = new Builder(code.ClassName, BaseType(designFile, code, language), fields, language.Names);
        // Statements must be read in source order. A control's creation has to come before its
        // property assignments and before it is added to a parent, or those statements are ignored
        // or land on the root.
        foreach (var statement in code.Statements) builder.Read(statement);
        return builder.Build();
    }

    private static string BaseType(string designFile, FormCode code, FormLanguage language)
    {
        // The designer's own base declaration wins. Otherwise the code file beside it is read from
        // disk, and failing both the root is a Form.
        if (code.DeclaredBase is { } declared) return SimpleName(declared);
        var suffix = DesignSuffix(designFile);
        var owner = suffix is not null && designFile.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? designFile[..^suffix.Length] + Path.GetExtension(designFile) : null;
        if (owner is not null && File.Exists(owner)
            && language.DeclaredBase(File.ReadAllText(owner), code.ClassName) is { } inherits)
            return SimpleName(inherits);
        // This fallback matters because Builder gives the root the Window kind only when its type
        // is exactly "Form"; any other base, UserControl included, becomes a ContentControl.
        return "Form";
    }

    /// <summary>
    /// For example, "System.Windows.Forms.Form" gives "Form", and "Foo.Bar&lt;T&gt;" gives
    /// "Bar&lt;T&gt;", then "Bar". The '(' split does the same for a Visual Basic generic.
    /// </summary>
    private static string SimpleName(string type)
        => type.Split('.').Last().Split('<')[0].Split('(')[0];

    /// <summary>
    /// The lookup uses the short name, so a fully qualified type matches too.
    /// </summary>
    internal static bool IsComponent(string type) => Components.Contains(SimpleName(type));

    /// <summary>The type's short name, camelCased as the Designer does in C#; Visual Basic keeps it as it is.</summary>
    public string NameStem(string designFile, string type)
    {
        var name = SimpleName(type);
        // For example, "System.Windows.Forms.TextBox" gives "textBox" for C# and "TextBox" for
        // Visual Basic.
        return FormLanguage.For(designFile) is VisualBasicForms ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>The events the element's type offers.</summary>
    public IReadOnlyList<DesignEventInfo> Events(DesignElement element)
        => WinFormsEvents.For(element.Type, IsComponent(element.Type));

    /// <summary>
    /// The handlers the form has -- what InitializeComponent attaches, and, given
    /// the code file, what the code holds beyond that.
    /// </summary>
    public IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string? codeText)
    {
        // The designer text is read afresh rather than via Parse, because handlers are statements
        // Parse's model doesn't keep.
        var language = FormLanguage.For(designFile);
        var code = language.Read(designText);
        if (code is null) return Array.Empty<DesignHandler>();
        // An empty path means the handler is on the form itself, so it's reported under the class
        // name.
        var attached = code.Statements.OfType<FormHandler>()
            .Select(h => new DesignHandler(h.Path.Count == 0 ? code.ClassName : h.Path[0], h.Event, h.Method))
            .ToList();
        // Code-file handlers are appended after the designer's own, and only when code text is
        // given.
        if (codeText is not null)
            attached.AddRange(language.CodeHandlers(codeText, code.ClassName));
        return attached;
    }

    /// <summary>
    /// Attaches a handler to the element's event -- replacing whatever is there,
    /// since an event has one -- and writes the method. No method undoes it.
    /// </summary>
    public DesignHandlerChange SetHandler(string designFile, string designText, string? codeText,
        string elementId, string eventName, string? method)
    {
        var language = FormLanguage.For(designFile);
        // Reading first means a file without InitializeComponent fails before anything is parsed
        // or changed.
        var code = language.Read(designText) ?? throw new DesignEditException("There's no InitializeComponent to change.");
        var document = Parse(designFile, designText);
        // The element is found by id with the language's comparer. The element's own Id, not the
        // caller's spelling, is what's written from here on.
        var element = document.All().FirstOrDefault(e => language.Names.Equals(e.Id, elementId))
            ?? throw new DesignEditException($"There's no {elementId} in the form.");
        // The form's own events are named with a null element, which HandlesName distinguishes
        // from a control's.
        var ownForm = language.Names.Equals(elementId, code.ClassName);
        var on = language.HandlesName(ownForm ? null : element.Id, eventName);
        // The existing attachment is removed first, so setting a handler always replaces rather
        // than adds.
        designText = WinFormsWriter.RemoveHandler(designFile, designText, element.Id, eventName);
        // Handlers the code file still holds for this event are taken back out too.
        foreach (var stale in Handlers(designFile, designText, codeText).Where(
            h => language.Names.Equals(h.ElementId, element.Id) && h.Event == eventName))
            codeText = language.RemoveHandles(codeText!, code.ClassName, on);
        // A null or empty method name means removal only; no method is written and no location is
        // returned.
        if (string.IsNullOrEmpty(method))
            return new DesignHandlerChange(designText, codeText, null);
        // The event's args type decides both the delegate written into the designer and the
        // handler's parameter type.
        var args = WinFormsEvents.ArgsOf(element.Type, eventName);
        designText = WinFormsWriter.AttachHandler(designFile, designText, element.Id, eventName,
            WinFormsEvents.DelegateOf(args), method);
        // The handles name goes to EnsureMethod only for a language that declares handlers in the
        // code file; otherwise the designer attachment alone wires it. The returned text replaces
        // the code text in the result.
        var (method2, at) = language.EnsureMethod(codeText!, code.ClassName, method, ArgsName(args),
            language.HandlesInCode ? on : null);
        return new DesignHandlerChange(designText, method2, at);
    }

    /// <summary>
    /// The event args type as the handler's signature names it -- the short name for
    /// a type in System or System.Windows.Forms, the full name otherwise.
    /// </summary>
    private static string ArgsName(string args)
    {
        // Expects a dotted, fully qualified name. For example, "System.EventArgs" has namespace
        // "System" and becomes "EventArgs", and "System.Windows.Forms.MouseEventArgs" becomes
        // "MouseEventArgs". "System.ComponentModel.CancelEventArgs" stays in full.
        var full = args[..args.LastIndexOf('.')];
        return full is "System" or "System.Windows.Forms" ? args[(args.LastIndexOf('.') + 1)..] : args;
    }

    /// <summary>
    /// Collects one form's InitializeComponent statements and turns them into the model; each
    /// instance is used for a single Parse.
    /// </summary>
    private sealed class Builder(string rootName, string rootType, HashSet<string> fields, StringComparer names)
    {
        private readonly string _rootName = rootName;
        private readonly HashSet<string> _fields = fields;
        private readonly StringComparer _names = names;
        /// <summary>
        /// Every control by name: its short type, its assigned properties and the names of its
        /// children. The root is seeded up front with its base type so its own properties and
        /// additions have somewhere to go.
        /// </summary>
        private readonly Dictionary<string, (string Type, Dictionary<string, DesignValue> Properties, List<string> Children)> _controls =
            new(names) { [rootName] = (rootType, new Dictionary<string, DesignValue>(StringComparer.Ordinal), []) };
        /// <summary>
        /// Placed controls in creation order; Build checks these for ones never given a parent.
        /// </summary>
        private readonly List<string> _order = [];
        private readonly List<string> _components = [];
        /// <summary>
        /// Names already given a parent. A control added to two collections keeps only the first.
        /// </summary>
        private readonly HashSet<string> _added = new(names);
        private readonly List<string> _problems = [];

        public void Read(FormStatement statement)
        {
            switch (statement) {
                // Only a one-part path whose value is a new object counts as a creation, and only
                // if the target is a declared field or its type is known. Any other creation falls
                // through to the next case and is stored as a property of the root.
                case FormAssignment { Path: [var target], CreatedType: { } type }
                    when _fields.Contains(target) || Kinds.ContainsKey(SimpleName(type)) || Components.Contains(SimpleName(type)): {
                    var kind = SimpleName(type);
                    // Infrastructure objects get no entry at all.
                    if (Infrastructure.Contains(kind)) return;
                    _controls[target] = (kind, new Dictionary<string, DesignValue>(StringComparer.Ordinal), []);
                    (Components.Contains(kind) ? _components : _order).Add(target);
                    break;
                }
                case FormAssignment { Path: var path } assignment: {
                    string owner; string property;
                    // A one-part path such as ["ClientSize"] is a property of the root.
                    if (path.Count == 1) { owner = _rootName; property = path[0]; }
                    else {
                        // For example, ["splitContainer1", "Panel1", "BackColor"] sets
                        // "Panel1.BackColor" on splitContainer1.
                        owner = path[0]; property = string.Join('.', path.Skip(1));
                        // A first part that isn't a known control is taken as a property path on
                        // the root, e.g. ["Padding", "Left"] becomes the root's "Padding.Left".
                        if (path.Count > 1 && !_controls.ContainsKey(owner)) { owner = _rootName; property = string.Join('.', path); }
                    }
                    // Later assignments to the same property overwrite earlier ones.
                    if (_controls.TryGetValue(owner, out var control))
                        control.Properties[property] = assignment.Value;
                    break;
                }
                case FormAdd { Collection: var collection, Items: var items }: {
                    // Only Controls, Items, TabPages and DropDownItems build the tree; other
                    // collection additions are ignored.
                    if (ChildCollections.Contains(collection[^1])) {
                        // ["Controls"] adds to the root, and ["panel1", "Controls"] adds to
                        // panel1.
                        var host = collection.Count == 1 ? _rootName : collection[0];
                        if (_controls.TryGetValue(host, out var surface))
                            foreach (var child in items)
                                if (child.Name is { } name && _controls.ContainsKey(name) && _added.Add(name))
                                    surface.Children.Add(name);
                    }
                    break;
                }
            }
        }

        public DesignDocument Build()
        {
            // Menu items and types missing from Kinds are exempt from the unparented check.
            foreach (var name in _order.Where(
                n => !_added.Contains(n) && Kinds.ContainsKey(_controls[n].Type)
                    && Kinds[_controls[n].Type] != DesignControlKind.MenuItem))
                _problems.Add(name + " isn't added to the form.");

            // The visiting set is shared across the whole walk and never shrinks, so an element
            // already built is not built again and a cycle in the child lists ends instead of
            // recursing forever.
            var document = new DesignDocument(Element(_rootName, new HashSet<string>(_names)));
            // Components get an empty rectangle, the Other kind and no children, whatever their
            // type.
            document.Components = _components.Select(name => new DesignElement(name, _controls[name].Type,
                DesignControlKind.Other, default, _controls[name].Properties, [])).ToArray();
            document.Problems = _problems;
            return document;
        }

        /// <summary>
        /// Fallback sizes for elements with no Size or ClientSize assignment.
        /// </summary>
        private static DesignSize DefaultSize(DesignControlKind kind) => kind switch {
            DesignControlKind.Window => new DesignSize(284, 261),
            DesignControlKind.Button => new DesignSize(75, 23),
            DesignControlKind.TextBox or DesignControlKind.ComboBox => new DesignSize(100, 23),
            DesignControlKind.Label or DesignControlKind.CheckBox or DesignControlKind.RadioButton => new DesignSize(80, 20),
            DesignControlKind.MenuItem => new DesignSize(60, 20),
            _ => new DesignSize(200, 100),
        };

        private DesignElement Element(string name, HashSet<string> visiting)
        {
            var (type, properties, children) = _controls[name];
            visiting.Add(name);
            var root = _names.Equals(name, _rootName);
            // The root's kind comes from its type alone, not from Kinds: exactly "Form" is a
            // Window, and anything else is a ContentControl.
            var kind = root ? type == "Form" ? DesignControlKind.Window : DesignControlKind.ContentControl
                : Kinds.GetValueOrDefault(type, DesignControlKind.Other);
            // The root prefers ClientSize, then Size. For example, a form with ClientSize 800 by
            // 450 spans 0, 0, 800, 450, and a button with Location 12, 12 and no Size spans 12,
            // 12, 75, 23.
            var size = (properties.GetValueOrDefault(root ? "ClientSize" : "Size") as DesignSize)
                ?? (properties.GetValueOrDefault("Size") as DesignSize)
                ?? DefaultSize(kind);
            // The root is always placed at the origin, whatever Location it assigns.
            var location = root ? null : properties.GetValueOrDefault("Location") as DesignPoint;
            return new DesignElement(name, type, kind,
                new DesignRect(location?.X ?? 0, location?.Y ?? 0, size.Width, size.Height), properties,
                children.Where(c => !visiting.Contains(c)).Select(c => Element(c, visiting)).ToList()) {
                // In Windows Forms the first control in a Controls collection is frontmost, so
                // children are flagged as listed front to back.
                FirstChildOnTop = true,
            };
        }
    }
}
