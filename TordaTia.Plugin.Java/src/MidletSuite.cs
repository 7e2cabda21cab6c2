using System.IO.Compression;
using System.Text;

namespace TordaTia.Plugin.Java;

/// <summary>A MIDlet suite: a JAR running under MIDP, named by a .jad that carries the same attributes as its manifest.</summary>
/// <param name="JarPath">The JAR.</param>
/// <param name="JadPath">The JAD, when there is one.</param>
/// <param name="Attributes">The JAR's manifest's attributes, overridden by the .jad's.</param>
internal sealed record MidletSuite(string JarPath, string? JadPath, IReadOnlyDictionary<string, string> Attributes)
{
    /// <summary>MIDlet-Name.</summary>
    public string Name => Attributes.TryGetValue("MIDlet-Name", out var name) && name.Length > 0
        ? name
        : Path.GetFileNameWithoutExtension(JarPath);

    /// <summary>The suite's MIDlets (MIDlet-1 …), each with its class.</summary>
    public IReadOnlyList<Midlet> Midlets
    {
        get
        {
            var result = new List<Midlet>();
            // The scan stops at the first missing number, so with MIDlet-1 and MIDlet-3 but no
            // MIDlet-2, MIDlet-3 is never listed.
            for (var n = 1; Attributes.TryGetValue($"MIDlet-{n}", out var spec); n++)
            {
                var parts = spec.Split(',');
                // A spec is "name, icon, class". "Hello, , pkg.HelloMIDlet" splits into three
                // parts, and the empty icon still counts. A spec with fewer parts or a blank class
                // is skipped, but the scan goes on.
                if (parts.Length >= 3 && parts[2].Trim() is { Length: > 0 } className)
                {
                    result.Add(new Midlet(parts[0].Trim(), className));
                }
            }
            return result;
        }
    }

    /// <summary>Loads a JAR or a JAD.</summary>
    /// <exception cref="FileNotFoundException">The JAR a JAD points at is missing.</exception>
    public static MidletSuite Load(string path)
    {
        path = Path.GetFullPath(path);
        if (path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
        {
            return new MidletSuite(path, null, ReadManifest(path));
        }
        if (!path.EndsWith(".jad", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"{Path.GetFileName(path)} isn't a MIDlet suite (a .jad or .jar).");
        }

        var jad = ParseAttributes(File.ReadAllText(path, Encoding.UTF8));
        var directory = Path.GetDirectoryName(path)!;
        string jar;
        if (jad.TryGetValue("MIDlet-Jar-URL", out var url) && url.Length > 0)
        {
            // A relative URL is on this computer, beside the JAD.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme != "file" && uri.Scheme.Length > 1)
            {
                throw new InvalidDataException($"The JAD's MIDlet-Jar-URL is on the web ({url}); run a JAD whose JAR is on this computer.");
            }

            // A relative URL has no absolute Uri, so uri is null here. It is unescaped and
            // resolved against the JAD's folder: "My%20Game.jar" becomes "<folder>/My Game.jar".
            jar = uri?.IsFile == true ? uri.LocalPath : Path.GetFullPath(Path.Combine(directory, Uri.UnescapeDataString(url)));
        }
        else
        {
            // Without a URL, Game.jad looks for Game.jar beside it.
            jar = Path.ChangeExtension(path, ".jar");
        }

        if (!File.Exists(jar))
        {
            throw new FileNotFoundException($"The suite's JAR, {jar}, wasn't found. Build it first.", jar);
        }

        // The JAR's manifest carries the same attributes; the JAD's win, and also gives what the manifest omits.
        var merged = new Dictionary<string, string>(ReadManifest(jar), StringComparer.Ordinal);
        // This runs after the manifest is copied in, so a key in both keeps the JAD's value.
        foreach (var (key, value) in jad)
        {
            merged[key] = value;
        }
        return new MidletSuite(jar, path, merged);
    }

    /// <summary>A JAD's or manifest's attributes: "Name: value" lines, a line starting with a space continuing the last one.</summary>
    public static Dictionary<string, string> ParseAttributes(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        string? name = null;
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            // Only the first space is dropped, as in the JAR manifest format. A continuation after
            // a reset name falls through and is ignored.
            if (line.StartsWith(' ') && name is not null)
            {
                result[name] += line[1..];
                continue;
            }
            var colon = line.IndexOf(':');
            // This catches lines with no colon and lines starting with one.
            if (colon <= 0)
            {
                name = null; // a continuation with nothing to continue, or an empty line between sections
                continue;
            }
            name = line[..colon].Trim();
            // When a name repeats, the last value wins. Values are trimmed at both ends.
            result[name] = line[(colon + 1)..].Trim();
        }
        return result;
    }

    /// <summary>The JAD for this suite's JAR once it's built, with the .jad's attributes plus the given settings and the JAR's own URL and size.</summary>
    public string ToJad(IReadOnlyDictionary<string, string> settings)
    {
        var attributes = new Dictionary<string, string>(Attributes, StringComparer.Ordinal);
        foreach (var (key, value) in settings)
        {
            attributes[key] = value;
        }
        // Set after the settings so they can't override it. A bare file name means the JAD must
        // sit beside the JAR.
        attributes["MIDlet-Jar-URL"] = Path.GetFileName(JarPath);
        // This is the JAR's size on disk at call time, so call this after the JAR is built.
        // Invariant culture keeps group separators out of the digits.
        attributes["MIDlet-Jar-Size"] = new FileInfo(JarPath).Length.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The manifest's own header isn't a JAD attribute, and neither is what the jar tool stamps into it.
        attributes.Remove("Manifest-Version");
        attributes.Remove("Created-By");

        var builder = new StringBuilder();
        foreach (var (key, value) in attributes)
        {
            builder.Append(key).Append(": ").Append(value).Append('\n');
        }
        return builder.ToString();
    }

    private static Dictionary<string, string> ReadManifest(string jar)
    {
        using var archive = ZipFile.OpenRead(jar);
        var manifest = archive.GetEntry("META-INF/MANIFEST.MF");
        // A JAR without a manifest gives no attributes, so Name falls back to the file name.
        if (manifest is null)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
        using var reader = new StreamReader(manifest.Open(), Encoding.UTF8);
        return ParseAttributes(reader.ReadToEnd());
    }
}
