using System.Globalization;
using System.Xml.Linq;

namespace TordaTia.Plugin.Java;

/// <summary>One <c>&lt;Item&gt;</c> of a MIDP form.</summary>
/// <remarks>
/// Attributes the model has no property for ride along as pass-through pairs, so an item this
/// plugin does not know still round-trips unchanged.
/// </remarks>
internal sealed class MidpItem
{
    /// <summary>MicroEmulator's <c>UI.xsd</c> class name — the part after <c>javax.microedition.lcdui.</c>.</summary>
    public string Type { get; set; }

    public string Name { get; set; }

    /// <summary>The item's attributes, by their XML names, with their values, in document order.</summary>
    public List<KeyValuePair<string, string>> Attributes { get; }

    /// <summary>Entries of a <c>ChoiceGroup</c>/<c>List</c>; the other item kinds have none.</summary>
    public List<string> Elements { get; }

    /// <summary><c>itemStateChanged</c>: the method run when this item changes, or <c>null</c>.</summary>
    public string? Handler { get; set; }

    /// <summary>The value of an attribute, or <c>null</c> when the item has no such attribute.</summary>
    public string? this[string name]
    {
        // A missing key yields the default pair, whose Value is null, so an absent attribute reads
        // as null.
        get => Attributes.FirstOrDefault(a => a.Key == name).Value;
        set
        {
            // Assigning null removes the attribute. Assigning to an existing one replaces it in
            // place, so it keeps its document order.
            int i = Attributes.FindIndex(a => a.Key == name);
            if (value is null)
            {
                if (i >= 0)
                {
                    Attributes.RemoveAt(i);
                }
            }
            else if (i >= 0)
            {
                Attributes[i] = new KeyValuePair<string, string>(name, value);
            }
            else
            {
                Attributes.Add(new KeyValuePair<string, string>(name, value));
            }
        }
    }

    public MidpItem(string type, string name)
    {
        Type = type;
        Name = name;
        Attributes = [];
        Elements = [];
    }
}

/// <summary>One <c>&lt;Command&gt;</c> of a MIDP form.</summary>
internal sealed class MidpCommand
{
    /// <summary>XML name: <c>OK</c>, <c>CANCEL</c>, <c>BACK</c>, <c>SCREEN</c>, <c>STOP</c>, <c>EXIT</c>, <c>HELP</c>, <c>ITEM</c>.</summary>
    public string CommandType { get; set; }

    public string Name { get; set; }

    public string Label { get; set; }

    public int Priority { get; set; }

    /// <summary><c>commandAction</c>: the method run when the command fires, or <c>null</c>.</summary>
    public string? Handler { get; set; }

    public MidpCommand(string name)
    {
        Name = name;
        Label = "";
        CommandType = "SCREEN";
        Priority = 1;
    }
}

/// <summary>
/// The design-time model of a MIDP screen and its XML document.
/// </summary>
/// <remarks>
/// The XML's <c>class</c>/<c>itemStateChanged</c> map straight to <see cref="MidpItem.Type"/>/<see cref="MidpItem.Handler"/>,
/// its <c>action</c> to <see cref="MidpCommand.Handler"/>.
/// </remarks>
internal sealed class MidpForm
{
    public const string RootName = "MidpForm";

    /// <summary>Whether the text is a MIDP form document: the tag after the declaration is the form's root.</summary>
    public static bool IsMidpForm(string text)
    {
        // Only a declaration at the very start is skipped. Without a closing "?>" the search
        // starts at -1 + 2 = 1. The first tag after that must be the root, so a leading comment or
        // DOCTYPE makes this false.
        int start = text.StartsWith("<?xml", StringComparison.Ordinal) ? text.IndexOf("?>", StringComparison.Ordinal) + 2 : 0;
        int root = text.IndexOf('<', start);
        return root >= 0 && text.AsSpan(root).StartsWith("<" + RootName, StringComparison.Ordinal);
    }

    public static bool IsMidpFormFile(string path)
    {
        try
        {
            using var reader = new StreamReader(path);
            // Only the first 512 characters are examined, from a single Read that may return
            // fewer. An empty file gives "" and so false.
            char[] head = new char[512];
            return IsMidpForm(new string(head, 0, reader.Read(head, 0, head.Length)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <remarks>Unknown elements are skipped rather than failing.</remarks>
    /// <exception cref="FormatException">The root is not <c>&lt;MidpForm&gt;</c>.</exception>
    public static MidpForm Parse(string text)
    {
        XElement? root = XDocument.Parse(text).Root;
        // Only the local name is compared, so a root in any namespace is accepted.
        if (root?.Name.LocalName != RootName)
        {
            throw new FormatException($"Not a MIDP form: its root is <{root?.Name.LocalName}>, not <{RootName}>.");
        }

        var form = new MidpForm { Title = (string?)root.Attribute("title") ?? "" };

        foreach (XElement element in root.Elements())
        {
            string name = (string?)element.Attribute("name") ?? "";
            switch (element.Name.LocalName)
            {
                case "Item":
                    // An item with no class attribute is read as a StringItem.
                    var item = new MidpItem((string?)element.Attribute("class") ?? "StringItem", name)
                    {
                        Handler = (string?)element.Attribute("itemStateChanged")
                    };
                    // These three are held in Type, Name and Handler, and ToString writes them
                    // back separately. Keeping them here as well would make ToString add a
                    // duplicate attribute, which XElement rejects.
                    foreach (XAttribute attribute in element.Attributes()
                        .Where(a => a.Name.LocalName is not ("class" or "name" or "itemStateChanged")))
                    {
                        item.Attributes.Add(new KeyValuePair<string, string>(attribute.Name.LocalName, attribute.Value));
                    }

                    // Only Element children are kept. An Element without a text attribute becomes
                    // an empty entry.
                    item.Elements.AddRange(element.Elements().Where(e => e.Name.LocalName == "Element").Select(e => (string?)e.Attribute("text") ?? ""));
                    form.Items.Add(item);
                    break;
                case "Command":
                    form.Commands.Add(new MidpCommand(name)
                    {
                        Label = (string?)element.Attribute("label") ?? "",
                        CommandType = (string?)element.Attribute("commandType") ?? "SCREEN",
                        Priority = int.TryParse(
                            (string?)element.Attribute("priority"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int priority)
                            ? priority : 1,
                        Handler = (string?)element.Attribute("action")
                    });
                    break;
            }
        }

        return form;
    }

    public override string ToString()
    {
        // version is always written, but Parse never reads it.
        var root = new XElement(RootName,
            new XAttribute("version", "1.0"), new XAttribute("title", Title));
        foreach (MidpItem item in Items)
        {
            var element = new XElement("Item",
                new XAttribute("class", item.Type), new XAttribute("name", item.Name));
            // Pass-through attributes are written after class and name and before
            // itemStateChanged. A round trip can therefore reorder attributes, but it keeps the
            // pass-through ones in their own order.
            foreach ((string attribute, string value) in item.Attributes)
            {
                element.Add(new XAttribute(attribute, value));
            }

            if (item.Handler is not null)
            {
                element.Add(new XAttribute("itemStateChanged", item.Handler));
            }

            foreach (string entry in item.Elements)
            {
                element.Add(new XElement("Element", new XAttribute("text", entry)));
            }

            root.Add(element);
        }

        foreach (MidpCommand command in Commands)
        {
            var element = new XElement("Command",
                new XAttribute("name", command.Name),
                new XAttribute("label", command.Label),
                new XAttribute("commandType", command.CommandType),
                new XAttribute("priority", command.Priority.ToString(CultureInfo.InvariantCulture)));
            if (command.Handler is not null)
            {
                element.Add(new XAttribute("action", command.Handler));
            }

            root.Add(element);
        }

        // "\n" pins the line endings so a form saved on Windows reads back the same as one from Linux.
        return new XDeclaration("1.0", "UTF-8", null) + "\n" + root.ToString().ReplaceLineEndings("\n") + "\n";
    }

    /// <summary>
    /// The attributes a newly placed item of each type starts with, as <c>(XML name, value)</c>, in
    /// the designer's display order.
    /// </summary>
    /// <remarks>
    /// Values are the XML's own spelling (<c>INT</c>, <c>PLAIN</c>, <c>EXCLUSIVE</c>).
    /// </remarks>
    public static readonly IReadOnlyDictionary<string, (string Attribute, string Value)[]> Defaults =
        new Dictionary<string, (string, string)[]>
        {
            // These keys are also the types MidpCode builds and declares fields for. An item of
            // any other type lives only in the XML.
            ["StringItem"] = [("label", ""), ("text", "Text"), ("appearance", "PLAIN")],
            ["TextField"] = [("label", "Text"), ("text", ""), ("maxSize", "32"), ("constraints", "ANY")],
            ["ChoiceGroup"] = [("label", "Choice"), ("choiceType", "EXCLUSIVE")],
            ["Gauge"] = [("label", "Gauge"), ("interactive", "true"), ("maxValue", "10"), ("value", "0")],
            ["DateField"] = [("label", "Date"), ("mode", "DATE")],
            ["ImageItem"] = [("label", ""), ("image", ""), ("altText", "")],
            ["Spacer"] = [("minWidth", "10"), ("minHeight", "10")]
        };

    /// <summary>The item types whose value the running MIDlet can change.</summary>
    public static readonly HashSet<string> Interactive = ["TextField", "ChoiceGroup", "Gauge", "DateField"];

    public string Title { get; set; } = "";

    public List<MidpItem> Items { get; } = [];

    public List<MidpCommand> Commands { get; } = [];

    /// <summary>Every item and command name, in declaration order.</summary>
    public IEnumerable<string> Names => Items.Select(i => i.Name).Concat(Commands.Select(c => c.Name));
}
