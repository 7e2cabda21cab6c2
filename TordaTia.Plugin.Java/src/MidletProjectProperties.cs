using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>A MIDlet project's properties: the suite's attributes in its .jad, read from it and written back to it.</summary>
internal sealed class MidletProjectProperties : IProjectProperties
{
    private const string Apis = "Ixsavia-Device-APIs";
    private readonly MidletProject _project;

    public MidletProjectProperties(MidletProject project)
    {
        _project = project;
        Title = project.Name + " Properties";
        Pages =
        [
            new OptionsPage("MIDlet Suite",
                new StringOption("MIDlet-Name", "Name", project.Name),
                new StringOption("MIDlet-Vendor", "Vendor", ""),
                new StringOption("MIDlet-Version", "Version", "1.0.0")
                {
                    Description = "Three numbers, major.minor.micro; a phone updates a suite only to a higher one.",
                },
                new StringOption("MIDlet-Description", "Description", "")),
            new OptionsPage("Device",
                new ChoiceOption("MicroEdition-Configuration", "Configuration", ["CLDC-1.1", "CLDC-1.0"], MidletProject.DefaultConfiguration),
                new ChoiceOption("MicroEdition-Profile", "Profile", ["MIDP-2.0", "MIDP-2.1", "MIDP-1.0"], MidletProject.DefaultProfile),
                new StringOption(Apis, "Optional APIs", "")
                {
                    Description = "The optional APIs the suite uses, separated by commas: " + JavaMeApis.Format(JavaMeApis.All) + ".",
                }),
        ];
    }

    public string Title { get; }

    public IReadOnlyList<OptionsPage> Pages { get; }

    /// <summary>The attribute's value in the .jad; for the configuration and profile, what the suite builds for when the .jad names none.</summary>
    public object GetValue(string key) => key switch
    {
        "MicroEdition-Configuration" => _project.Configuration,
        "MicroEdition-Profile" => _project.Profile,
        _ => _project.Attributes.GetValueOrDefault(key) ?? "",
    };

    /// <summary>
    /// Writes the changes into the .jad as it is on disk now: a changed attribute's line is
    /// replaced where it is, a new one is added at the end, and a blanked one is removed.
    /// </summary>
    public Task SaveAsync(IReadOnlyDictionary<string, object> changes, CancellationToken cancellationToken)
    {
        var path = _project.DescriptorPath;
        var text = File.ReadAllText(path, Encoding.UTF8);
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = text.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n').ToList();
        foreach (var (key, boxed) in changes)
        {
            var value = (boxed?.ToString() ?? "").Trim();
            var at = lines.FindIndex(l => l.IndexOf(':') is > 0 and var colon && l[..colon].Trim() == key);
            if (at >= 0)
            {
                // The attribute's continuation lines go with it.
                var end = at + 1;
                while (end < lines.Count && lines[end].StartsWith(' ')) end++;
                lines.RemoveRange(at, end - at);
            }
            if (value.Length > 0)
            {
                lines.Insert(at >= 0 ? at : lines.Count, key + ": " + value);
            }
        }
        File.WriteAllText(path, string.Join(newline, lines) + newline, new UTF8Encoding(false));
        return Task.CompletedTask;
    }
}
