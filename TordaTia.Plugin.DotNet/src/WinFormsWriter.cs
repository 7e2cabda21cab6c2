using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Applies designer edits to a Windows Forms <c>InitializeComponent</c>, in C# and Visual Basic
/// alike. Each edit changes only the statements it is about, so everything else in the file
/// round-trips as it was.
/// </summary>
internal static class WinFormsWriter
{
    /// <summary>A Windows Forms enumeration property's enum type, by its short name.</summary>
    private static readonly Dictionary<string, string> EnumTypes = new(StringComparer.Ordinal)
    {
        ["Dock"] = "DockStyle",
        ["Anchor"] = "AnchorStyles",
        ["FormBorderStyle"] = "FormBorderStyle",
        ["StartPosition"] = "FormStartPosition",
        ["FlatStyle"] = "FlatStyle",
        ["AutoScaleMode"] = "AutoScaleMode",
        ["ScrollBars"] = "ScrollBars",
        ["SizeMode"] = "PictureBoxSizeMode",
        ["DropDownStyle"] = "ComboBoxStyle",
        ["CheckState"] = "CheckState",
        ["WindowState"] = "FormWindowState",
        ["RightToLeft"] = "RightToLeft",
        ["ImeMode"] = "ImeMode"
    };

    /// <summary>
    /// The namespace of each component type that doesn't live in <c>System.Windows.Forms</c>.
    /// </summary>
    private static readonly Dictionary<string, string> Namespaces = new(StringComparer.Ordinal)
    {
        ["BackgroundWorker"] = "System.ComponentModel",
        ["FileSystemWatcher"] = "System.IO",
        ["EventLog"] = "System.Diagnostics",
        ["PrintDocument"] = "System.Drawing.Printing"
    };

    /// <summary>
    /// Components that are created with the form's <c>components</c> container when they are
    /// added without a parent.
    /// </summary>
    private static readonly HashSet<string> ContainedComponents = new(StringComparer.Ordinal)
    {
        "Timer",
        "ToolTip",
        "ImageList",
        "ErrorProvider",
        "HelpProvider",
        "NotifyIcon",
        "ContextMenuStrip",
        "BindingSource"
    };

    /// <summary>
    /// Edits apply in the order given, each to the text the previous one produced.
    /// </summary>
    public static string Apply(string designFile, string text, IReadOnlyList<DesignEdit> edits)
    {
        var language = FormLanguage.For(designFile);

        foreach (var edit in edits)
        {
            text = Apply(language, text, edit);
        }

        return text;
    }

    private static string Apply(FormLanguage language, string text, DesignEdit edit)
    {
        // A fresh reading for every edit, because each span it holds is an offset into the text it
        // was read from. Once an edit shifts the text, an older reading's offsets would point at
        // the wrong places.
        var method = new Method(language, text);
        return edit switch
        {
            SetPropertyEdit set => method.SetProperty(set.ElementId, set.Property, set.Value),

            ResetPropertyEdit reset => method.ResetProperty(reset.ElementId, reset.Property),

            SetBoundsEdit bounds => method.SetBounds(bounds.ElementId, bounds.Bounds),

            ChangeOrderEdit order => method.ChangeOrder(order.ElementId, order.ToFront),

            AddElementEdit add => method.Add(add.Element, add.ParentId),

            RemoveElementEdit remove => method.Remove(remove.ElementId),

            ChangeParentEdit parent => method.ChangeParent(parent.ElementId, parent.ParentId, parent.Bounds),

            _ => throw new DesignEditException($"Windows Forms can't make a {edit.GetType().Name} yet.")
        };
    }

    public static string RemoveHandler(string designFile, string text, string element, string eventName)
    {
        return new Method(FormLanguage.For(designFile), text).RemoveHandler(element, eventName);
    }

    public static string AttachHandler(string designFile, string text, string element, string eventName, string delegateType, string method)
    {
        return new Method(FormLanguage.For(designFile), text).AttachHandler(element, eventName, delegateType, method);
    }

    /// <summary>One reading of the form's <c>InitializeComponent</c>, for one edit at a time.</summary>
    /// <remarks>Which statement holds each setting is read from the text it's about to change - none of it
    /// is recorded anywhere else: the designer's own source is the record.</remarks>
    private sealed class Method(FormLanguage language, string text, FormCode code)
    {
        /// <summary>
        /// A text without InitializeComponent cannot be edited at all.
        /// </summary>
        public Method(FormLanguage language, string text)
            : this(language, text, language.Read(text) ?? throw new DesignEditException("There's no InitializeComponent to change."))
        {
        }

        private readonly FormCode _code = code;
        private readonly string _root = code.ClassName;

        /// <summary>Every statement of <c>InitializeComponent</c>, in order.</summary>
        private readonly IReadOnlyList<FormStatement> _statements = code.Statements;

        /// <summary>Every name this form gives to a control or component of its own: its fields, and whatever
        /// <c>InitializeComponent</c> creates as one, compared with the dialect's casing.</summary>
        private readonly HashSet<string> _controls = ControlsOf(code, language.Names);

        private static HashSet<string> ControlsOf(FormCode code, StringComparer names)
        {
            var controls = new HashSet<string>(code.Fields.Select(f => f.Name), names);
            foreach (var assignment in code.Statements.OfType<FormAssignment>())
            {
                // Only assignments to a single bare name that create something count. A property
                // such as button1.Font = new Font(...) adds no name.
                if (assignment.Path is [var name] && assignment.CreatedType is { } created)
                {
                    // Only the last dotted segment before any "(" is compared:
                    // "System.Windows.Forms.Button" becomes "Button".
                    var type = created.Split('.')[^1].Split('(')[0];
                    if (WinFormsDesign.Kinds.ContainsKey(type) || WinFormsDesign.Components.Contains(type))
                    {
                        controls.Add(name);
                    }
                }
            }

            return controls;
        }

        private StringComparer Names => language.Names;
        private bool Same(IReadOnlyList<string> a, IReadOnlyList<string> b)
            => a.SequenceEqual(b, Names);

        private bool IsRoot(string element)
            => Names.Equals(element, _root);

        /// <summary>
        /// The path the designer writes to reach one property: the property's own, prefixed with
        /// its control unless the control is the form itself - which writes bare.
        /// </summary>
        private List<string> PathOf(string element, string property)
        {
            // "Font.Size" on button1 gives [button1, Font, Size]. On the form itself it gives
            // [Font, Size].
            return IsRoot(element)
                ? [.. property.Split('.')]
                : [element, .. property.Split('.')];
        }

        /// <summary>The assignments among the form's statements, in the order they're written.</summary>
        private IEnumerable<FormAssignment> Assignments()
        {
            return _statements.OfType<FormAssignment>();
        }
        /// <summary>
        /// The form writes its own properties bare, so any path whose first name isn't one of the
        /// form's controls, components or fields is a form property.
        /// </summary>
        private bool IsRootProperty(IReadOnlyList<string> path) => path.Count >= 1 && !_controls.Contains(path[0]);
        private FormStatement? LastPropertyOf(string element)
            => Assignments().LastOrDefault(a => IsRoot(element) ? IsRootProperty(a.Path) && (a.CreatedType is null || a.Path.Count != 1 || !Text(a).TrimEnd().EndsWith("()", StringComparison.Ordinal))
                : a.Path.Count > 1 && Names.Equals(a.Path[0], element));

        private string Text(FormAssignment assignment) => text[assignment.ValueStart..assignment.ValueEnd];

        /// <summary>
        /// Writes one property: the right-hand side of the form's own assignment for it is what
        /// changes. A property the form doesn't write yet goes in after the statement that last
        /// touched its control, or at the end of <c>InitializeComponent</c>.
        /// </summary>
        /// <remarks>
        /// The new value is spelled the way the form already spells the old one, so its qualification
        /// matches the rest of the generated method.
        /// </remarks>
        public string SetProperty(string element, string property, DesignValue value)
        {
            CheckElement(element);
            var path = PathOf(element, property);

            var existing = Assignments().FirstOrDefault(a => Same(a.Path, path));
            if (existing is not null)
            {
                // The old value's text goes to Format, so the new value copies whatever
                // qualification the old one used.
                return Replace(existing.ValueStart, existing.ValueEnd - existing.ValueStart,
                    Format(property, value, Text(existing)));
            }

            // A control with no properties written yet falls back to its creation statement, so
            // the new line still follows the control's own first appearance.
            var lastTouch = LastPropertyOf(element) ?? Assignments().FirstOrDefault(a => a.Path.Count == 1 && Names.Equals(a.Path[0], element));
            var statement = language.Assign(Member(element, property), Format(property, value, null));

            return lastTouch is null ? InsertAtEnd(statement) : InsertAfter(lastTouch, statement);
        }

        /// <summary>A member of the form, or of one of its controls.</summary>
        private string Member(string element, string member) => language.Member(_code, IsRoot(element) ? null : element, member);
        private string Reference(string name) => language.Member(_code, null, name);

        /// <summary>Stops writing a property: its line goes, so it's the control's own value again.</summary>
        public string ResetProperty(string element, string property)
        {
            CheckElement(element);
            var path = PathOf(element, property);

            var statement = Assignments().FirstOrDefault(a => Same(a.Path, path));
            return statement is null ? text : RemoveLine(statement);
        }

        /// <summary>Size is <c>Size</c> (or <c>ClientSize</c>, for the form), and a control's position is its <c>Location</c>.</summary>
        public string SetBounds(string element, DesignRect bounds)
        {
            // Bounds round the same way: a width of 10.5 becomes 10 and 11.5 becomes 12.
            var size = new DesignSize(Math.Round(bounds.Width), Math.Round(bounds.Height));

            if (IsRoot(element))
            {
                // The form keeps ClientSize unless it already writes Size and not ClientSize.
                return SetProperty(element, Assignments().Any(a => Same(a.Path, ["ClientSize"])) || !Assignments().Any(a => Same(a.Path, ["Size"])) ? "ClientSize" : "Size", size);
            }

            // The first write moves everything after it, so Size is written from a second reading
            // of the changed text rather than from this one.
            var writer = new Method(language, SetProperty(element, "Location", new DesignPoint(Math.Round(bounds.X), Math.Round(bounds.Y))));
            return writer.SetProperty(element, "Size", size);
        }

        /// <summary>
        /// Every <c>Add</c> or <c>AddRange</c> the form already makes to one container's
        /// <c>Controls</c> collection - the form's own, or a control's.
        /// </summary>
        private IEnumerable<FormAdd> AddsTo(string parent)
        {
            // The form's own collection is written bare as Controls; a control's collection is
            // prefixed with its name.
            List<string> collection = IsRoot(parent) ? ["Controls"] : [parent, "Controls"];
            return _statements.OfType<FormAdd>().Where(a => Same(a.Collection, collection));
        }

        /// <summary>Every <c>.Controls.Add(x)</c> the form makes, in any collection - the form's own or a child's.</summary>
        private IEnumerable<FormAdd> ControlAdds()
        {
            return _statements.OfType<FormAdd>().Where(a => Names.Equals(a.Collection[^1], "Controls"));
        }

        /// <summary>One statement per control, in stacking order - except the C# spelling packs them onto one <c>AddRange(new ...[] { a, b, c })</c>, which is just as ordered, control for control, and where moving one means rewriting the whole call.</summary>
        public string ChangeOrder(string element, bool toFront)
        {
            CheckElement(element);

            foreach (var add in ControlAdds())
            {
                if (add.IsRange)
                {
                    var entry = add.Items.FirstOrDefault(i => i.Name is { } name && Names.Equals(name, element));
                    if (entry is null)
                    {
                        continue;
                    }

                    var others = add.Items.Where(i => i != entry).Select(i => i.Text);
                    var ordered = toFront ? others.Prepend(entry.Text) : others.Append(entry.Text);
                    // The list's first entry is the front-most control. Prepending brings the
                    // element to the front; appending sends it to the back.
                    return Replace(add.ListStart, add.ListEnd - add.ListStart, "{" + Spaced(string.Join(", ", ordered)) + "}");
                }

                if (add.Items is [{ Name: { } named }] && Names.Equals(named, element))
                {
                    var entries = _statements.OfType<FormAdd>().Where(a => !a.IsRange && Same(a.Collection, add.Collection)).ToList();
                    // Index 0 of a Controls collection is the front of the stacking order, so the
                    // first Add is the one to go ahead of when moving to the front.
                    var target = toFront ? entries[0] : entries[^1];
                    if (target == add)
                    {
                        return text;
                    }

                    var (at, length) = LineOf(add);
                    var without = text.Remove(at, length);
                    var (targetAt, targetLength) = LineOf(target);
                    var insertAt = toFront ? targetAt : targetAt + targetLength;
                    // The line was cut out before inserting. A target after it has moved up by the
                    // cut length: with the line at 100 (30 long) and a target ending at 200, the
                    // insert lands at 170.
                    if (insertAt > at)
                    {
                        insertAt -= length;
                    }

                    return without.Insert(insertAt, text[at..(at + length)]);
                }
            }

            throw new DesignEditException($"{element} isn't added to a Controls collection.");
        }

        /// <summary>A C# array initializer's items are written with a space inside each brace; a Visual Basic one's aren't.</summary>
        private string Spaced(string items) => language is CSharpForms ? $" {items} " : items;

        public string Add(DesignElement element, string? parent)
        {
            // A new Id must not match the form or any existing name, compared with the dialect's
            // casing.
            if (IsRoot(element.Id) || _controls.Contains(element.Id))
            {
                throw new DesignEditException($"There's already a {element.Id} in the form.");
            }

            if (parent is not null)
            {
                CheckElement(parent);
            }

            var short_ = element.Type.Split('.')[^1];
            var type = TypeName(element.Type);
            // Only a component placed without a parent goes into the components container.
            var contained = parent is null && ContainedComponents.Contains(short_);
            var result = text;

            // The test is for the container's creation, not its field. AddContainer itself
            // declares the field only when it is missing.
            if (contained && !Assignments().Any(a => Same(a.Path, ["components"])))
            {
                result = new Method(language, result).AddContainer();
            }

            result = new Method(language, result).AddField(type, element.Id, false);
            var creator = new Method(language, result);
            // Reference comes from the same reading that inserts the statement, so both are
            // spelled against the text as it is at that step.
            result = creator.AddCreation(element.Id, language.New(type, contained ? creator.Reference("components") : ""));
            result = new Method(language, result).AddBlock(element, parent);

            if (parent is not null)
            {
                result = new Method(language, result).AddToParent(element.Id, parent);
            }

            // AddToParent puts each new child at the front of its parent's collection, ahead of an
            // existing AddRange's first item or before the first Add. Adding the children
            // last-first therefore leaves them in Children's order.
            foreach (var child in element.Children.Reverse())
            {
                result = new Method(language, result).Add(child, element.Id);
            }

            return result;
        }

        private string TypeName(string type)
        {
            if (type.Contains('.'))
            {
                return type;
            }

            // The spelling the form already uses for this type, when it creates one anywhere.
            if (Assignments().Select(a => a.CreatedType).FirstOrDefault(t => t?.Split('.')[^1] == type) is { } spelled)
            {
                return spelled;
            }

            var namespaceName = Namespaces.GetValueOrDefault(type, "System.Windows.Forms");

            // The bare name is used only when the form writes unqualified names and the type sits
            // in one of these namespaces. Timer is always qualified, since that bare name also
            // belongs to other .NET types.
            return !_code.Qualified && namespaceName is "System.Windows.Forms" or "System.Drawing" or "System.IO" && type != "Timer"
                ? type
                : namespaceName + "." + type;
        }

        /// <summary>
        /// The form's <c>components</c> container: its creation goes first among the form's
        /// statements, as the designer writes it, and its field is declared when the form has none.
        /// </summary>
        private string AddContainer()
        {
            var assignment = language.Assign(Reference("components"), language.New("System.ComponentModel.Container", ""));
            // The container's creation goes ahead of every statement. It is only appended when the
            // method is empty.
            var result = _statements.Count > 0 ? InsertBefore(_statements[0], assignment) : InsertAtEnd(assignment);

            var method = new Method(language, result);
            // The field is declared from a new reading, because inserting the creation has already
            // moved the fields' offsets.
            return !method._code.Fields.Any(f => Names.Equals(f.Name, "components")) ? method.AddField("System.ComponentModel.IContainer", "components", true) : result;
        }

        /// <summary>A field beside the form's existing ones, or at the end of the class when there are none yet.</summary>
        private string AddField(string type, string name, bool container)
        {
            var declaration = language.Field(type, name, container);
            var last = _code.Fields.LastOrDefault();
            if (last is not null)
            {
                return InsertAfter(last.Start, last.End, declaration);
            }

            // No fields at all yet: the declaration goes on its own line before the class's closing line.
            var indent = IndentAt(_code.LastMemberStart);
            // The start of the line holding the class's end. The new declaration goes in just
            // above that line.
            var anchor = text.LastIndexOf('\n', Math.Max(0, _code.ClassEnd - 1)) + 1;
            return text.Insert(anchor, Newline() + indent + declaration + Newline());
        }

        private string Newline() => text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

        /// <summary>
        /// The creation statement goes after the form's last creation of a control of its own,
        /// or before the first statement when there is none, so the creations stay together at
        /// the top of the method.
        /// </summary>
        private string AddCreation(string name, string creation)
        {
            var statement = language.Assign(Reference(name), creation);

            // After the last creation of one of the form's own names, so creations stay together
            // at the top.
            var usedFirst = Assignments().LastOrDefault(a => a.Path.Count == 1 && a.CreatedType is not null && _controls.Contains(a.Path[0]));
            return usedFirst is null
                ? (_statements.Count > 0
                    ? InsertBefore(_statements[0], statement)
                    : InsertAtEnd(statement))
                : InsertAfter(usedFirst, statement);
        }

        /// <summary>
        /// The new control's property statements, in alphabetical order. A control going into a
        /// container also gets its <c>Name</c>, <c>Location</c>, <c>Size</c> and <c>TabIndex</c>.
        /// The block goes ahead of the form's own properties, or after the last statement when
        /// the form writes none.
        /// </summary>
        private string AddBlock(DesignElement element, string? parent)
        {
            // Sorted, so the statements come out in the same order whatever order the element's properties arrive in.
            var properties = new SortedDictionary<string, DesignValue>(StringComparer.Ordinal);

            foreach (var (name, value) in element.Properties)
            {
                // These four are never copied from the element. Name, Location and Size are
                // written from its Id and Bounds, and only when it has a parent.
                if (name is not ("Name" or "Location" or "Size" or "ClientSize"))
                {
                    properties[name] = value;
                }
            }

            if (parent is not null)
            {
                properties["Name"] = new DesignText(element.Id);
                var rect = element.Bounds;

                properties["Location"] = new DesignPoint(rect.X, rect.Y);
                properties["Size"] = new DesignSize(rect.Width, rect.Height);

                // The next tab index in the parent, unless the element brings its own.
                if (!properties.ContainsKey("TabIndex"))
                {
                    // TabIndex counts from 0: a parent that already holds 3 controls gives the new
                    // one 3.
                    properties["TabIndex"] = new DesignNumber(ChildCount(parent));
                }
            }

            List<string> lines = [.. properties.Select(p => language.Assign(Member(element.Id, p.Key), Format(p.Key, p.Value, p.Value.Source)))];
            if (lines.Count == 0)
            {
                return text;
            }

            // The container's creation is skipped as an anchor, so the new block always lands
            // after it.
            var rootProperty = Assignments().FirstOrDefault(a => IsRootProperty(a.Path) && !Same(a.Path, ["components"]));
            var anchor = rootProperty ?? _statements.LastOrDefault();
            var indent = anchor is null ? "" : IndentOf(anchor);
            var nl = Newline();
            // Header comment lines are written only when the form already uses them.
            IEnumerable<string> headers = language.HasHeaders(text) ? language.Header(element.Id) : Array.Empty<string>();

            var block = string.Concat(headers.Concat(lines).Select(l => indent + l + nl));

            if (rootProperty is not null)
            {
                return text.Insert(rootProperty.FullStart, block);
            }

            if (anchor is null)
            {
                // With no statements at all, the lines go into the empty body without the block's
                // indent.
                return InsertAtEnd(string.Join(nl, lines));
            }

            var (start, length) = LineOf(anchor);
            return text.Insert(start + length, block);
        }

        /// <summary>How many controls are already added to one parent's <c>Controls</c> collection.</summary>
        private int ChildCount(string parent)
        {
            return AddsTo(parent).Sum(a => a.Items.Count);
        }

        /// <summary>
        /// Adds a control to its parent's <c>Controls</c>: into the form's existing <c>AddRange</c>
        /// for that parent when there is one, otherwise as an <c>Add</c> before the parent's first
        /// one, or after the parent's last property when it has no <c>Add</c> yet.
        /// </summary>
        private string AddToParent(string name, string parent)
        {
            var existing = AddsTo(parent).ToList();
            if (existing.FirstOrDefault(a => a.IsRange) is { } packed)
            {
                // Splicing ahead of the first item keeps the rest of the list as written: "{ a, b
                // }" becomes "{ c, a, b }" with c's reference.
                return packed.Items.Count > 0
                    ? text.Insert(packed.Items[0].Start, Reference(name) + ", ")

                    // An empty list has nothing to splice into, so its braces are replaced.
                    : Replace(packed.ListStart, packed.ListEnd - packed.ListStart, "{" + Spaced(Reference(name)) + "}");
            }

            var call = language.Invoke(Member(parent, "Controls"), "Add", Reference(name));

            if (existing.Count > 0)
            {
                return InsertBefore(existing[0], call);
            }

            var anchor = LastPropertyOf(parent);
            return anchor is null ? InsertAtEnd(call) : InsertAfter(anchor, call);
        }

        public string Remove(string element)
        {
            CheckElement(element);
            if (IsRoot(element))
            {
                throw new DesignEditException("The form itself can't be deleted.");
            }

            // The element and everything nested inside it, as the designer reads the form.
            var removed = new WinFormsDesign(null).Parse(language is CSharpForms ? "Form.cs" : "Form.vb", text).All().FirstOrDefault(e => Names.Equals(e.Id, element));

            static IEnumerable<DesignElement> Walk(DesignElement e) => e.Children.SelectMany(Walk).Prepend(e);

            // The element itself always goes, even when that reading does not find it.
            HashSet<string> names = new(Names) { element };
            if (removed is not null)
            {
                names.UnionWith(Walk(removed).Select(e => e.Id));
            }

            // A range that keeps other members only loses the removed ones; a range left with nothing goes with its line below.
            var splices = new List<(int At, int Length, string With)>();
            foreach (var statement in _statements)
            {
                if (statement is FormAdd { IsRange: true } add && add.Items.Any(i => i.Name is { } member && names.Contains(member)))
                {
                    // The range is rewritten only when someone is left in it. A range naming
                    // nothing but removed controls falls through and loses its whole line.
                    if (add.Items.Any(i => i.Name is not { } member || !names.Contains(member)))
                    {
                        var remaining = add.Items.Where(i => i.Name is not { } member || !names.Contains(member)).Select(i => i.Text);
                        splices.Add((add.ListStart, add.ListEnd - add.ListStart, "{" + Spaced(string.Join(", ", remaining)) + "}"));
                        continue;
                    }
                }

                if (statement.Names.Any(names.Contains))
                {
                    var (at, length) = LineOf(statement);

                    // Comment lines above the statement that name a removed element go with it.
                    if (statement.Comments.Any(names.Contains))
                    {
                        var from = statement.FullStart;
                        length = at + length - from;
                        at = from;
                    }

                    splices.Add((at, length, ""));
                }
            }

            // Field declarations that declare only a removed element.
            foreach (var field in _code.Fields)
            {
                // Only declarations of a single name are deleted, so a line that also declares a
                // kept field stays.
                if (field.Single && names.Contains(field.Name))
                {
                    var (at, length) = LineOf(field.Start, field.End);
                    splices.Add((at, length, ""));
                }
            }

            // Bottom-up, so no removal shifts another one's span.
            var result = text;
            foreach (var (at, length, with) in splices.OrderByDescending(c => c.At))
            {
                result = result.Remove(at, length).Insert(at, with);
            }

            return result;
        }

        public string ChangeParent(string element, string parent, DesignRect bounds)
        {
            CheckElement(element);
            CheckElement(parent);

            var result = text;
            foreach (var add in ControlAdds())
            {
                // Everything already there, minus this element.
                if (add.Items.Any(i => i.Name is { } named && Names.Equals(named, element)))
                {
                    var others = add.Items.Where(i => i.Name is not { } named || !Names.Equals(named, element)).Select(i => i.Text).ToList();
                    // A single Add, or a range that would be left empty, loses its whole line.
                    // Otherwise only the list is rewritten without the element.
                    result = !add.IsRange || others.Count == 0 ? RemoveLine(add) : Replace(add.ListStart, add.ListEnd - add.ListStart, "{" + Spaced(string.Join(", ", others)) + "}");
                    // Only the first collection found that holds the element is changed.
                    break;
                }
            }

            // Each step reads the text the previous one produced, since offsets shift after every
            // change.
            result = new Method(language, result).AddToParent(element, parent);
            return new Method(language, result).SetBounds(element, bounds);
        }

        /// <summary>
        /// Removes every line that routes one event of one element of the form to a handler.
        /// Other elements' and other events' routes are untouched.
        /// </summary>
        public string RemoveHandler(string element, string eventName)
        {
            var result = text;
            // Later lines go first, so spans taken from the unchanged text still hold in the
            // shortened result. Each removal only touches text after the handlers still to come.
            foreach (var handler in _statements.OfType<FormHandler>().Reverse())
            {
                // A handler with no path is wired on the form itself.
                var target = handler.Path.Count == 0 ? _root : handler.Path[0];
                if (Names.Equals(target, element) && Names.Equals(handler.Event, eventName))
                {
                    var (start, length) = LineOf(handler);
                    result = result.Remove(start, length);
                }
            }
            return result;
        }

        /// <summary>
        /// Writes one event's route, after the element's last existing route or its last
        /// property. Nothing changes when the dialect has no statement to write.
        /// </summary>
        public string AttachHandler(string element, string eventName, string delegateType, string method)
        {
            CheckElement(element);
            var statement = language.AttachHandler(_code, IsRoot(element) ? null : element, eventName, delegateType, method);
            // A dialect that writes no statement for this event leaves the text unchanged.
            if (statement is null)
            {
                return text;
            }

            // The route goes after the element's last route, otherwise after its last property,
            // otherwise at the end.
            var anchor = _statements.OfType<FormHandler>().LastOrDefault(h => Names.Equals(h.Path.Count == 0 ? _root : h.Path[0], element)) ?? LastPropertyOf(element);
            return anchor is not null ? InsertAfter(anchor, statement) : InsertAtEnd(statement);
        }

        /// <summary>
        /// The form itself is always there; anything else must be one of its controls or components.
        /// </summary>
        private void CheckElement(string element)
        {
            if (!IsRoot(element) && !_controls.Contains(element))
            {
                throw new DesignEditException($"There's no {element} in the form.");
            }
        }

        private string Replace(int start, int length, string replacement)
            => text.Remove(start, length).Insert(start, replacement);

        /// <summary>The whole lines a statement's span is part of, trailing newline included.</summary>
        private (int Start, int Length) LineOf(FormStatement statement) => LineOf(statement.Start, statement.End);

        private (int Start, int Length) LineOf(int spanStart, int spanEnd)
        {
            // The line runs from the character after the previous newline through the next
            // newline. For a span at 12 in "ab\ncd\n" that line is "cd\n", start 3, length 3.
            var lineStart = text.LastIndexOf('\n', Math.Max(0, spanStart - 1)) + 1;
            var end = text.IndexOf('\n', spanEnd);
            // With no newline after the span, the line runs to the end of the text.
            end = end < 0 ? text.Length : end + 1;
            return (lineStart, end - lineStart);
        }

        private string IndentAt(int offset)
        {
            (int start, int length) = LineOf(offset, offset);
            string line = text.Substring(start, length);
            // The indent is the line's leading whitespace.
            return line[..(line.Length - line.TrimStart().Length)];
        }

        private string IndentOf(FormStatement statement) => IndentAt(statement.Start);

        /// <summary>The whole line the statement is on, <c>"\n"</c> included when it isn't the file's last one.</summary>
        private string RemoveLine(FormStatement statement)
        {
            var (start, length) = LineOf(statement);
            return text.Remove(start, length);
        }

        private string InsertBefore(FormStatement anchor, string statement)
        {
            // The new statement goes at the start of the anchor's line, with the anchor's indent.
            var lineStart = text.LastIndexOf('\n', Math.Max(0, anchor.Start - 1)) + 1;
            return text.Insert(lineStart, IndentOf(anchor) + statement + Newline());
        }

        private string InsertAfter(FormStatement anchor, string statement) => InsertAfter(anchor.Start, anchor.End, statement);

        private string InsertAfter(int anchorStart, int anchorEnd, string statement)
        {
            (int lineStart, int length) = LineOf(anchorStart, anchorEnd);
            string anchorLine = text.Substring(lineStart, length);
            string indent = anchorLine[..(anchorLine.Length - anchorLine.TrimStart().Length)];
            // The inserted line uses the anchor line's own ending, so CRLF and LF files each keep
            // theirs.
            string nl = anchorLine.EndsWith("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";

            // The file's last statement has no trailing newline of its own.
            return !anchorLine.EndsWith('\n')
                ? text.Insert(lineStart + length, nl + indent + statement)
                : text.Insert(lineStart + length, indent + statement + nl);
        }

        /// <summary>
        /// After the method's last statement, or at the top of an empty method body, indented one
        /// level deeper than the line the body starts on.
        /// </summary>
        private string InsertAtEnd(string statement)
        {
            if (_statements.Count > 0)
            {
                IReadOnlyList<FormStatement> statements = _statements;
                return InsertAfter(statements[^1], statement);
            }

            // One level is four spaces deeper than the line the body starts on.
            var indent = IndentAt(_code.BodyStart) + "    ";
            return text.Insert(_code.BodyStart, Newline() + indent + statement);
        }

        /// <summary>One value as the dialect writes it, qualified the way the existing value (or, for a new one, the form) is.</summary>
        private string Format(string property, DesignValue value, string? existing)
        {
            // For an existing value, the prefix is kept only when that value already contains it.
            // For a new value, it depends on whether the form is qualified.
            var drawing = existing is not null ? Namespace(existing, "System.Drawing.")
                : _code.Qualified ? "System.Drawing." : "";
            var forms = existing is not null ? Namespace(existing, "System.Windows.Forms.")
                : _code.Qualified ? "System.Windows.Forms." : "";

            return value switch
            {
                DesignText { Value: var v } => language.String(v),
                DesignBool { Value: var v } => language.Bool(v),
                DesignNumber { Value: var v } when existing?.Contains("decimal", StringComparison.OrdinalIgnoreCase) == true => language.Decimal((decimal)v),
                DesignNumber { Value: var v } => language.Number(v, existing),

                DesignPoint { X: var x, Y: var y } => language.New(drawing + "Point", Int(x) + ", " + Int(y)),
                DesignSize { Width: var w, Height: var h } => language.New(drawing + "Size", Int(w) + ", " + Int(h)),
                DesignSpacing { Left: var l, Top: var t, Right: var r, Bottom: var b } when l == t && t == r && r == b => language.New(forms + "Padding", Int(l)),
                DesignSpacing { Left: var l, Top: var t, Right: var r, Bottom: var b } => language.New(forms + "Padding", $"{Int(l)}, {Int(t)}, {Int(r)}, {Int(b)}"),

                DesignColor { Name: { } n } when Color.FromName(n).IsSystemColor => $"{drawing}SystemColors.{n}",
                DesignColor { Name: { } n } when Color.FromName(n).IsKnownColor => $"{drawing}Color.{n}",
                DesignColor c when c.A == 255 => $"{drawing}Color.FromArgb({c.R}, {c.G}, {c.B})",
                DesignColor c => $"{drawing}Color.FromArgb({c.A}, {c.R}, {c.G}, {c.B})",

                DesignFont f => language.New(drawing + "Font", language.String(f.Family) + ", " + language.Float(f.Size) + (f.Bold || f.Italic || f.Underline ? ", " + string.Join($" {language.Or} ", new[] { f.Bold ? "Bold" : null, f.Italic ? "Italic" : null, f.Underline ? "Underline" : null }.OfType<string>().Select(style => drawing + "FontStyle." + style)) : "")),

                DesignEnum { Value: var v } => Enum(property, v, existing, forms),
                DesignReference { ElementId: var id } => Reference(id),

                DesignOpaque o => o.Source ?? throw new DesignEditException($"{property} has no value to write."),
                _ => throw new DesignEditException($"{property}'s value can't be written.")
            };
        }

        private static string Namespace(string existing, string name)
        {
            return existing.Contains(name, StringComparison.Ordinal) ? name : "";
        }

        private static string Int(double value)
        {
            // Rounding is to even, and the digits are culture-free: 2.5 gives "2", 3.5 gives "4".
            return Math.Round(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The form's existing spelling of the enum type is kept; a new one is looked up by property name.</summary>
        private string Enum(string property, string value, string? existing, string forms)
        {
            // A new enum value needs its type from EnumTypes. An existing one is re-spelled with
            // its own type, so qualification matches.
            var type = existing is not null ? EnumType(existing) : EnumTypes.TryGetValue(property, out var host) ? forms + host : null;
            if (type is null)
            {
                throw new DesignEditException($"{property}'s type isn't known: set it in the code first.");
            }

            // Comma-separated members become a flags combination: "Top, Left" gives two members
            // and goes through Flags.
            var members = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return members.Length != 1
                ? language.Flags(type, members)
                : $"{type}.{members[0]}";
        }

        /// <summary>The enum type of an existing spelling: the longest dotted name in it is the type plus its member.</summary>
        private static string? EnumType(string existing)
        {
            // The name with the most dots is taken as type plus member:
            // "System.Windows.Forms.DockStyle.Fill" yields "System.Windows.Forms.DockStyle". On a
            // tie, the first match wins.
            var longest = Regex.Matches(existing, @"[A-Za-z_]\w*(?:\.[A-Za-z_]\w*)+").Select(m => m.Value).MaxBy(v => v.Count(c => c == '.'));
            return longest is not null ? longest[..longest.LastIndexOf('.')] : null;
        }
    }
}
