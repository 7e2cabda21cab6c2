/*
 * Connects a MIDP form's XML design file and its Java source to a generic designer. It finds the
 * paired .form and .java files and turns a parsed MidpForm into a tree of DesignElements for the
 * preview: a root panel that stacks one panel per known item, with commands kept apart as
 * components. Edits go the other way: Apply, ApplyWithCode and SetHandler re-parse the form text,
 * change the MidpForm, and serialize it; the last two also pass the changed form to MidpCode to
 * update the Java text. Attribute text becomes a DesignValue through Value, and Text turns it
 * back.
 */
using System.Globalization;
using System.Linq;
using System.Xml;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// The designer for a MIDP form's .form file and its Java code. A MIDP form lays its
/// items out itself, one under another at the screen's width, so there's no
/// positioning, only their order; names, properties and the event handlers live in
/// <see cref="MidpForm"/>.
/// </summary>
sealed class MidpDesign : IUiFramework
{
    /// <summary>
    /// The root's rectangle is always this size, whatever the form holds; the preview is a
    /// fixed-size screen.
    /// </summary>
    const double ScreenWidth = 240, ScreenHeight = 280;

    static readonly DesignFont Font = new("Segoe UI", 9);
    /// <summary>
    /// Attributes with these names become DesignNumber, but only when their text parses as an
    /// invariant-culture number; otherwise they stay text.
    /// </summary>
    static readonly HashSet<string> Numbers = new() { "maxSize", "maxValue", "value", "minWidth", "minHeight", "priority" };
    /// <summary>
    /// Attributes with these names become DesignEnum, with their comma- or pipe-separated members
    /// normalized.
    /// </summary>
    static readonly HashSet<string> Enums = new() { "constraints", "choiceType", "appearance", "mode", "commandType" };

    public string Id => "midp";
    public string DisplayName => "Java ME (MIDP)";
    public bool CanEdit => true;
    public bool EditsCode => true;

    public string? FindDesignFile(string path)
    {
        // A .form path is used as it is, and a .java path maps to the .form beside it. Any other
        // extension gives null before the file is checked.
        var form = path.EndsWith(".form", System.StringComparison.OrdinalIgnoreCase) ? path
            : path.EndsWith(".java", System.StringComparison.OrdinalIgnoreCase)
                ? Path.ChangeExtension(path, ".form") : null;
        // The file must exist and pass MidpForm.IsMidpFormFile, so a .form that belongs to another
        // designer isn't claimed.
        return form != null && File.Exists(form) && MidpForm.IsMidpFormFile(form) ? form : null;
    }

    public string? FindCodeFile(string designFile)
    {
        // The code file is the design file's path with .java, and only if that file exists.
        var code = Path.ChangeExtension(designFile, ".java");
        return File.Exists(code) ? code : null;
    }

    /// <summary>The class a designer file's own name is: "Calculator"</summary>
    static string ClassOf(string designFile) => Path.GetFileNameWithoutExtension(designFile);

    public DesignDocument Parse(string designFile, string text)
    {
        var className = ClassOf(designFile);
        MidpForm form;
        // Only XML and format errors are caught here; any other exception leaves Parse.
        try { form = MidpForm.Parse(text); }
        catch (Exception ex) when (ex is XmlException or FormatException)
        {
            // A form that can't be read opens empty so it can be read as text and
            // fixed; the message points at what's wrong
            return new DesignDocument(Root(className, "", []))
            {
                Problems = ["The form can't be read: " + ex.Message],
                Font = Font,
            };
        }

        // Both queries test the same Defaults lookup, so each item ends up either in the problems
        // or in the preview, never in both.
        var problems = form.Items.Where(i => !MidpForm.Defaults.ContainsKey(i.Type))
            .Select(i => $"{i.Name} is a {i.Type}, which the designer doesn't know; it's left out.").ToList();
        var items = form.Items.Where(i => MidpForm.Defaults.ContainsKey(i.Type)).Select(Item).ToList();
        // Commands get a default rectangle because the canvas places them outside the layout.
        var commands = form.Commands.Select(c => new DesignElement(
            c.Name, "Command", DesignControlKind.Command, default, CommandProperties(c)))
            .ToList();
        // The form's title goes into the root's "title" property, where Edit reads and writes it
        // under the class name.
        return new DesignDocument(Root(className, form.Title, items))
        {
            // A MIDP command is in no layout; each one opens under the canvas
            Components = commands,
            Problems = problems,
            Font = Font,
        };
    }

    /// <summary>
    /// With a 4-unit inset on each side, items stretch to 240 - 4 - 4 = 232 units, which is the
    /// width the toolbox gives new items.
    /// </summary>
    static DesignElement Root(string className, string title, IReadOnlyList<DesignElement> items) =>
        new DesignElement(className, "Form", DesignControlKind.Root, new DesignRect(0, 0, ScreenWidth, ScreenHeight),
            new Dictionary<string, DesignValue> { ["title"] = new DesignText(title) }, items)
        {
            Layout = new DesignLayout(DesignLayoutKind.Stack)
            {
                Spacing = 6,
                Inset = new DesignSpacing(4, 4, 4, 4),
            },
        };

    /// <summary>
    /// Builds one item's panel from stacked preview rows: an optional 16-high label row, then
    /// content rows chosen by the item type. The panel's height is derived from those rows.
    /// </summary>
    static DesignElement Item(MidpItem item)
    {
        var properties = ItemProperties(item);
        var parts = new List<DesignElement>();
        var label = item["label"];
        // A Spacer never shows its label, and an empty or missing label adds no row.
        if (!string.IsNullOrEmpty(label) && item.Type != "Spacer")
            parts.Add(CreatePart("label", "Label", DesignControlKind.Label, label, 16));

        double height;
        switch (item.Type)
        {
            case "StringItem":
                {
                    // BUTTON is checked before HYPERLINK, case-insensitively, so an appearance
                    // holding both shows as a 26-high button. Any other value shows an 18-high
                    // label.
                    var appearance = item["appearance"] ?? "PLAIN";
                    bool button = appearance.Contains("BUTTON", System.StringComparison.OrdinalIgnoreCase);
                    bool link = appearance.Contains("HYPERLINK", System.StringComparison.OrdinalIgnoreCase);
                    parts.Add(button
                        ? CreatePart("content", "StringItem", DesignControlKind.Button, item["text"] ?? "", 26)
                        : CreatePart("content", "StringItem", link ? DesignControlKind.Link : DesignControlKind.Label, item["text"] ?? "", 18));
                    break;
                }
            case "TextField":
                parts.Add(CreatePart("content", "TextField", DesignControlKind.TextField, item["text"] ?? "", 24));
                break;
            case "ChoiceGroup":
                {
                    // POPUP gives one popup row that shows the first element. Any other type gives
                    // one row per element, ids element0, element1 and so on, as check boxes for
                    // MULTIPLE and otherwise as radio buttons with only the first selected.
                    var type = (item["choiceType"] ?? "EXCLUSIVE").ToUpperInvariant();
                    if (type.Contains("POPUP", System.StringComparison.Ordinal))
                        parts.Add(CreatePart("content", "ChoiceGroup", DesignControlKind.Popup, item.Elements.FirstOrDefault() ?? "", 24));
                    else
                        parts.AddRange(item.Elements.Select((element, i) => CreatePart($"element{i}", "Element",
                            type.Contains("MULTIPLE", System.StringComparison.Ordinal) ? DesignControlKind.CheckBox : DesignControlKind.RadioButton,
                            element, 20, ("selected", new DesignBool(i == 0 && !type.Contains("MULTIPLE", System.StringComparison.Ordinal))))));
                    break;
                }
            case "Gauge":
                {
                    // A missing or unparsable maxValue falls back to 10, and value to 0.
                    double maximum = double.TryParse(item["maxValue"], NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m : 10;
                    double value = double.TryParse(item["value"], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
                    // Only the exact text "false" gives a 14-high progress bar; anything else,
                    // including no attribute, gives a 24-high slider.
                    parts.Add(item["interactive"] == "false"
                        ? CreatePart("content", "Gauge", DesignControlKind.ProgressBar, "", 14,
                            ("maximum", new DesignNumber(maximum)), ("value", new DesignNumber(value)))
                        : CreatePart("content", "Gauge", DesignControlKind.Slider, "", 24,
                            ("maximum", new DesignNumber(maximum)), ("value", new DesignNumber(value))));
                    break;
                }
            case "DateField":
                {
                    // TIME and DATE_TIME are matched after upper-casing; any other mode, or none,
                    // shows "(date)".
                    var mode = (item["mode"] ?? "DATE").ToUpperInvariant();
                    parts.Add(CreatePart("content", "DateField", DesignControlKind.DateTime,
                        mode switch { "TIME" => "(time)", "DATE_TIME" => "(date and time)", _ => "(date)" }, 24));
                    break;
                }
            case "ImageItem":
                // The alt text is shown, and the Image value is added only when the image
                // attribute is non-empty.
                parts.Add(CreatePart("content", "ImageItem", DesignControlKind.Image, item["altText"] ?? "", 48,
                    string.IsNullOrEmpty(item["image"]) ? [] : new[] { ("Image", (DesignValue)new DesignText(item["image"]!)) }));
                break;
            case "Spacer":
                {
                    // The parsed height has a floor of 2, so "0" gives 2; a missing or unparsable
                    // value gives 10.
                    double minHeight = double.TryParse(item["minHeight"], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? System.Math.Max(2, s) : 10;
                    parts.Add(CreatePart("content", "Spacer", DesignControlKind.Panel, "", minHeight));
                    break;
                }
        }
        // Rows plus a 2-unit gap between each pair, matching the item's Stack spacing. A TextField
        // with a label gives 16 + 24 + 2 = 42, the toolbox's TextField height. Below, the slot is
        // never under 8.
        height = parts.Sum(p => p.Slot?.Height ?? 0) + System.Math.Max(0, parts.Count - 1) * 2;

        // The item stacks its parts in its own slot's width; the container positions
        // it by the slot's height, which grows to its parts'
        return new DesignElement(item.Name, item.Type, DesignControlKind.Panel, default, properties, parts)
        {
            Layout = new DesignLayout(DesignLayoutKind.Stack) { Spacing = 2 },
            Slot = new DesignSlot { HorizontalAlignment = DesignAlignment.Stretch, Height = System.Math.Max(height, 8) },
        };

        // One part of the item's preview: a stretched row of the given height with the
        // item's properties, its text and any extra values
        DesignElement CreatePart(string part, string type, DesignControlKind kind, string text, double height,
            params (string Key, DesignValue Value)[] extra)
        {
            // Each part carries a copy of all the item's properties plus its own text, and extra
            // values override them. The "name/part" id is what Owner splits back to the item name
            // when an edit comes in.
            var partProperties = new Dictionary<string, DesignValue>(properties) { ["text"] = new DesignText(text) };
            foreach (var (key, value) in extra) partProperties[key] = value;
            return new DesignElement(item.Name + "/" + part, item.Type, kind, default, partProperties)
            {
                Slot = new DesignSlot { HorizontalAlignment = DesignAlignment.Stretch, Height = height },
            };
        }
    }

    static Dictionary<string, DesignValue> ItemProperties(MidpItem item)
    {
        // Default keys come first, from the item's value or the fallback. Every attribute is then
        // written over them, so attributes outside Defaults are shown too.
        var properties = new Dictionary<string, DesignValue>();
        foreach (var (key, fallback) in MidpForm.Defaults.GetValueOrDefault(item.Type, []))
            properties[key] = Value(key, item[key] ?? fallback);
        foreach (var (key, text) in item.Attributes)
            properties[key] = Value(key, text);
        if (item.Type == "ChoiceGroup")
            properties["elements"] = new DesignItems(item.Elements);
        return properties;
    }

    /// <summary>
    /// Priority is shown as a number and the command type as an enum; the label is plain text.
    /// </summary>
    static Dictionary<string, DesignValue> CommandProperties(MidpCommand command) => new()
    {
        ["label"] = new DesignText(command.Label),
        ["commandType"] = new DesignEnum(command.CommandType),
        ["priority"] = new DesignNumber(command.Priority),
    };

    /// <summary>
    /// Source keeps the attribute's original text beside the parsed value. interactive is true
    /// unless it is exactly "false".
    /// </summary>
    static DesignValue Value(string name, string text)
    {
        if (name == "interactive")
            return new DesignBool(text != "false") { Source = text };
        if (Numbers.Contains(name) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return new DesignNumber(number) { Source = text };
        // The constraint flags are written as a constant expression, SCREEN | AUTO;
        // the panel shows each one
        if (Enums.Contains(name))
            return new DesignEnum(string.Join(", ", text.Split([',', '|'],
                System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))) { Source = text };
        // Names in Numbers whose text doesn't parse also end up here as text.
        return new DesignText(text) { Source = text };
    }

    /// <summary>
    /// The reverse of Value, used when writing to the form. A number is rounded to a whole number
    /// with Math.Round's default to-even rule, so 2.5 is written "2". Enum members are split,
    /// upper-cased and joined, so "screen | auto" becomes "SCREEN, AUTO". Any other value falls
    /// back to its Source or "".
    /// </summary>
    static string Text(DesignValue value) => value switch
    {
        DesignText t => t.Value,
        DesignNumber n => ((long)System.Math.Round(n.Value)).ToString(CultureInfo.InvariantCulture),
        DesignBool b => b.Value ? "true" : "false",
        DesignEnum e => string.Join(", ", e.Value.Split([',', '|'],
            System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(m => m.ToUpperInvariant())),
        _ => value.Source ?? "",
    };

    /// <summary>
    /// All edits are applied in order to one parsed form, and the form is serialized once at the
    /// end.
    /// </summary>
    public string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits)
    {
        var form = ParseForEdit(text);
        foreach (var edit in edits)
            Edit(form, ClassOf(designFile), edit);
        return form.ToString();
    }

    public DesignTexts ApplyWithCode(string designFile, string designText, string codeText, IReadOnlyList<DesignEdit> edits)
    {
        var form = ParseForEdit(designText);
        foreach (var edit in edits)
            Edit(form, ClassOf(designFile), edit);
        // The code is brought in line with the changed form
        return new DesignTexts(form.ToString(), MidpCode.Apply(codeText, form, ClassOf(designFile)));
    }

    /// <summary>
    /// Read failures become DesignEditException, so a broken form refuses edits instead of losing
    /// content.
    /// </summary>
    static MidpForm ParseForEdit(string text)
    {
        try { return MidpForm.Parse(text); }
        catch (Exception ex) when (ex is XmlException or FormatException)
        {
            throw new DesignEditException("The form can't be read, so it can't be changed: " + ex.Message);
        }
    }

    /// <summary>The item part of an id: "textField1" in "textField1/label"</summary>
    static string Owner(string id) => id.Split('/')[0];

    /// <summary>
    /// The owner is the part of the id before any '/', so an edit on "textField1/label" finds
    /// textField1. The cases are tried in order and the first match wins; the root's cases are
    /// checked before items, and only the title property is kept for the root.
    /// </summary>
    static void Edit(MidpForm form, string className, DesignEdit edit)
    {
        string owner = Owner(edit.ElementId);
        var item = form.Items.FirstOrDefault(i => i.Name == owner);
        var command = form.Commands.FirstOrDefault(c => c.Name == owner);
        switch (edit)
        {
            case SetPropertyEdit edit2 when owner == className:
                if (edit2.Property == "title") form.Title = Text(edit2.Value);
                break;
            case SetPropertyEdit set when item != null:
                SetItemProperty(item, edit.ElementId, set.Property, set.Value); break;
            case SetPropertyEdit set when command != null:
                SetCommandProperty(command, set.Property, set.Value); break;
            case ResetPropertyEdit rst when item != null:
                // A property with no default gives a (null, null) tuple, so the attribute is set
                // to null; otherwise it is set back to its default text.
                var (defaultName, defaultValue) = MidpForm.Defaults.GetValueOrDefault(item.Type, [])
                    .FirstOrDefault(d => d.Item1 == rst.Property);
                item[rst.Property] = defaultName == null ? null : defaultValue; break;
            case ResetPropertyEdit rst when owner == className:
                if (rst.Property == "title") form.Title = ""; break;
            case AddElementEdit add:
                Add(form, add.Element, add.ParentId, add.Index); break;
            case RemoveElementEdit when item != null:
                form.Items.Remove(item); break;
            case RemoveElementEdit when command != null:
                form.Commands.Remove(command); break;
            case ChangeIndexEdit order when item != null:
                Move(form, item, order.Index); break;
            case ChangeParentEdit reparent when item != null:
                // An explicit index wins. Otherwise the item goes to the named parent's position,
                // or to the end when that name isn't an item.
                Move(form, item, reparent.Index ?? (form.Items.FindIndex(i => i.Name == Owner(reparent.ParentId!)) is var at and >= 0 ? at : form.Items.Count)); break;
            case ChangeOrderEdit order when item != null:
                // Count and 0 are clamped by Move, so front means last in the list and back means
                // first.
                Move(form, item, order.ToFront ? form.Items.Count : 0); break;
            case SetBoundsEdit or SetSlotEdit:
                throw new DesignEditException("A MIDP form lays its items out itself, one under another at the screen's width; drag an item to change its place in the order.");
            default:
                // A known owner whose edit matched no case is ignored; an id that is neither the
                // root, an item nor a command is an error.
                if (owner != className && item == null && command == null)
                    throw new DesignEditException(edit.ElementId + " isn't in the form.");
                break;
        }
    }

    /// <summary>
    /// Maps an edit on one preview part to the item's attributes or elements. Edits to values that
    /// only exist in the preview are dropped.
    /// </summary>
    static void SetItemProperty(MidpItem item, string elementId, string property, DesignValue value)
    {
        // The label writes to the item's own Label attribute
        if (elementId.EndsWith("/label", System.StringComparison.Ordinal) && property == "text")
            property = "label";
        // One of a ChoiceGroup's elements, edited in place
        var parts = elementId.Split('/');
        // "element2" gives 2, which must be below the element count; otherwise the edit falls
        // through to the checks below.
        if (parts is [_, var part] && part.StartsWith("element", System.StringComparison.Ordinal)
            && property == "text" && int.TryParse(part["element".Length..], out var at) && at < item.Elements.Count)
        {
            item.Elements[at] = Text(value);
            return;
        }
        // An edit to the whole list replaces every element in the new order.
        if (property == "elements" && value is DesignItems editedItems)
        {
            item.Elements.Clear();
            item.Elements.AddRange(editedItems.Items);
            return;
        }
        // The preview's text while editing, rebuilt from the attribute on the next
        // parse
        if (property == "text" && item.Type is "ChoiceGroup" or "Gauge" or "DateField" or "Spacer")
            return;
        // Values of the preview only, not form attributes
        if (property is "selected" or "maximum" or "Image")
            return;
        // Anything else, including attributes outside Defaults, is written as text through Text.
        item[property] = Text(value);
    }

    static void SetCommandProperty(MidpCommand command, string property, DesignValue value)
    {
        // Properties other than these are ignored, and priority only changes when the value is a
        // number.
        switch (property)
        {
            // The canvas edits a command's text while the panel edits its label; both go to the
            // same Label.
            case "label" or "text":
                command.Label = Text(value);
                break;
            case "commandType":
                // The panel hands the picker its whole "EXIT, STOP" text; the source
                // is a single constant
                command.CommandType = Text(value).Split(',')[0].Trim();
                break;
            case "priority" when value is DesignNumber number:
                // The value is rounded half to even, so 2.5 becomes 2.
                command.Priority = (int)System.Math.Round(number.Value);
                break;
        }
    }

    /// <summary>
    /// Turns a dropped toolbox element into a command or an item. Any name the form already uses is
    /// rejected, whether it belongs to an item or a command.
    /// </summary>
    static void Add(MidpForm form, DesignElement element, string? parentId, int? index)
    {
        if (form.Names.Contains(element.Id))
            throw new DesignEditException("The form already has a " + element.Id + ".");
        if (element.Type == "Command")
        {
            // A command without a label gets "Command", and its priority is cast and so truncated:
            // 2.7 becomes 2.
            var command = new MidpCommand(element.Id) { Label = Text(element["label"] ?? new DesignText("Command")) };
            if (element["commandType"] is { } type) command.CommandType = Text(type);
            if (element["priority"] is DesignNumber priority) command.Priority = (int)priority.Value;
            form.Commands.Add(command);
            return;
        }
        // Only types in Defaults can be added, the same set Parse shows.
        if (!MidpForm.Defaults.TryGetValue(element.Type, out var properties))
            throw new DesignEditException("A MIDP form can't hold a " + element.Type + ".");
        var item = new MidpItem(element.Type, element.Id);
        // Only the default keys are copied, each from the element's value when set, else from the
        // fallback.
        foreach (var (key, fallback) in properties)
            item[key] = element[key] is { } value ? Text(value) : fallback;
        if (element["elements"] is DesignItems items)
            item.Elements.AddRange(items.Items);
        else if (element.Type == "ChoiceGroup")
            item.Elements.AddRange(["Choice 1", "Choice 2"]);
        // The new item goes right after its parent item when there is one, else at
        // the index
        int at = parentId is null ? -1 : form.Items.FindIndex(i => i.Name == Owner(parentId));
        // With a parent at index 2, the item goes in at 3. Without one, it goes at the index or at
        // the end, clamped to 0..Count.
        form.Items.Insert(System.Math.Clamp(at < 0 ? (index ?? form.Items.Count) : at + 1, 0, form.Items.Count), item);
    }

    /// <summary>
    /// The index counts slots in the list before the item is removed. Moving a from 0 to 3 in [a,
    /// b, c, d] removes it, giving [b, c, d], then inserts at 2, giving [b, c, a, d]: in front of
    /// d, as asked.
    /// </summary>
    static void Move(MidpForm form, MidpItem item, int index)
    {
        int from = form.Items.IndexOf(item);
        form.Items.RemoveAt(from);
        // It's inserted where its slot was; an index after it moves it up a place
        form.Items.Insert(System.Math.Clamp(index > from ? index - 1 : index, 0, form.Items.Count), item);
    }

    /// <summary>A new item's name stem: its type with a lower-case first letter,
    /// "textField"</summary>
    public string NameStem(string? designFile, string type) => char.ToLowerInvariant(type[0]) + type[1..];

    /// <summary>The events each kind of control surfaces for its own code: a
    /// command's commandAction, an item's itemStateChanged</summary>
    public IReadOnlyList<DesignEventInfo> Events(DesignElement element) => element.Type switch
    {
        "Command" => [new("commandAction", true)],
        _ when MidpForm.Interactive.Contains(element.Type) => new[] { new DesignEventInfo("itemStateChanged", true) },
        _ => [],
    };

    /// <summary>The item's name and the event: "textField1StateChanged", "exitCommandAction"</summary>
    public string HandlerName(DesignElement element, string eventName) =>
        Owner(element.Id) + (eventName == "commandAction" ? "Action" : "StateChanged");

    /// <summary>The form's own commandAction and itemStateChanged</summary>
    public IReadOnlyList<DesignHandler> Handlers(string designFile, string designText, string codeText)
    {
        MidpForm form;
        try { form = MidpForm.Parse(designText); }
        catch (Exception ex) when (ex is System.Xml.XmlException or FormatException) { return []; }
        var list = new List<DesignHandler>();
        // Command handlers are listed first, then item handlers, each only when set.
        list.AddRange(form.Commands.Where(c => c.Handler != null)
            .Select(c => new DesignHandler(c.Name, "commandAction", c.Handler!)));
        list.AddRange(form.Items.Where(i => i.Handler != null)
            .Select(i => new DesignHandler(i.Name, "itemStateChanged", i.Handler!)));
        return list;
    }

    /// <summary>Writes a handler to the element's attribute in the form and brings the
    /// code in line; a new method is added to the code and the caret put there.</summary>
    public DesignHandlerChange SetHandler(string designFile, string designText, string codeText,
        string elementId, string eventName, string? method)
    {
        // Unlike Handlers, a form that can't be read throws here, since the form must be
        // rewritten.
        var form = ParseForEdit(designText);
        string owner = Owner(elementId);
        string className = ClassOf(designFile);
        // The command's handler, or the item's
        if (eventName == "commandAction" && form.Commands.FirstOrDefault(c => c.Name == owner) is { } command)
            command.Handler = method;
        else if (eventName == "itemStateChanged" && form.Items.FirstOrDefault(i => i.Name == owner) is { } item)
            item.Handler = method;
        else throw new DesignEditException(owner + " has no " + eventName + " event.");
        // The code is brought in line with the form before any handler method is added, so the
        // caret offset below refers to the final text.
        string code = MidpCode.Apply(codeText, form, className);
        int? caret = null;
        // A null method clears the handler, adds no method and sets no caret.
        if (method != null)
        {
            // AddHandler works on "\n" text, so its offset counts one character per line break.
            code = MidpCode.AddHandler(code.ReplaceLineEndings("\n"), method, className, out int added);
            if (codeText.Contains("\r\n", System.StringComparison.Ordinal))
            {
                // Each '\n' before the offset gains a '\r' in CRLF text: offset 100 with 5 line
                // breaks before it becomes 105.
                added += code[..added].Count(c => c == '\n');
                code = code.Replace("\n", "\r\n");
            }
            caret = added;
        }
        return new DesignHandlerChange(form.ToString(), code, caret);
    }

    /// <summary>
    /// New items are 232 wide, the screen's 240 less the root's 4-unit inset on each side; their
    /// label attribute takes the typed text.
    /// </summary>
    static DesignToolboxItem Tool(string type, DesignControlKind kind, double height) =>
        new(type, type, kind, "MIDP Items", new DesignSize(232, height)) { TextProperty = "label" };

    /// <summary>
    /// Each entry's height is the size a new item is dropped at. The command has no size and is
    /// marked as a component, so it isn't placed in the layout.
    /// </summary>
    public IReadOnlyList<DesignToolboxItem> Toolbox { get; } =
    [
        // The label goes to the item's own Label attribute
        Tool("StringItem", DesignControlKind.Label, 32),
        Tool("TextField", DesignControlKind.TextField, 42),
        Tool("ChoiceGroup", DesignControlKind.RadioButton, 60),
        Tool("Gauge", DesignControlKind.Slider, 42),
        Tool("DateField", DesignControlKind.DateTime, 42),
        Tool("ImageItem", DesignControlKind.Image, 66),
        Tool("Spacer", DesignControlKind.Panel, 10),
        // A command is in no layout: the canvas gets it
        new("Command", "Command", DesignControlKind.Command, "Commands", new DesignSize(0, 0))
        {
            IsComponent = true,
            Properties = new Dictionary<string, DesignValue>
            {
                ["label"] = new DesignText("Command"),
                ["commandType"] = new DesignEnum("SCREEN"),
                ["priority"] = new DesignNumber(1),
            },
        },
    ];
}
