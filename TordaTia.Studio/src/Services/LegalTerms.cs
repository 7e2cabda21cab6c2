using System.IO;
using TordaTia.Core;

namespace TordaTia.Studio.Services;

/// <summary>
/// The legal terms the user accepts before the first start (and reads again from Help). A new
/// <see cref="Version"/> asks for consent again.
/// </summary>
internal sealed class LegalTerms
{
    /// <summary>The terms this build ships, from the bundled Markdown file.</summary>
    public static LegalTerms Current { get; } = new()
    {
        Version = "1",
        Title = "Terms and Conditions",
        Updated = "13 December 2026",
        Placeholder = true,
        Markdown = Bundled("terms.md"),
    };

    public required string Version { get; init; }
    public required string Title { get; init; }
    /// <summary>When the terms were last changed, as shown to the reader.</summary>
    public required string Updated { get; init; }
    /// <summary>The terms themselves; the first line is their H1.</summary>
    public required string Markdown { get; init; }
    /// <summary>True while the text isn't the final legal text.</summary>
    public bool Placeholder { get; init; }

    /// <summary>Whether this version was accepted.</summary>
    public bool IsAcceptedBy(TermsAcceptance? acceptance) => acceptance is not null && acceptance.Version == Version;

    private static string Bundled(string name)
    {
        using var stream = typeof(LegalTerms).Assembly.GetManifestResourceStream("TordaTiaStudio.Assets." + name)
            ?? throw new FileNotFoundException("The bundled terms are missing.", name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
