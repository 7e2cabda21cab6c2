using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Completion for <c>application.properties</c> in a Spring Boot project. Every property Spring understands
/// is advertised by the metadata its jars carry (<c>META-INF/spring-configuration-metadata.json</c>),
/// which also carries the descriptions and the <c>hints</c> that list each enum's values.
/// </summary>
/// <remarks>
/// The metadata is located where Maven and Gradle cached it, so completions appear without a build having
/// to run. Parsed properties are cached per version per session, keyed again by how many metadata
/// jars the cache holds, so dependencies added later are picked up on the next open.
/// </remarks>
internal sealed class SpringPropertiesCompletion : ICompletionProvider
{
    public IReadOnlyList<string> LanguageIds => new[] { "properties" };

    /// <summary>
    /// Inside a property <em>name</em> only a period continues the name (<c>spring.jpa.</c>); re-opening
    /// the popup on <c>=</c> is what offers a value the moment the name is complete.
    /// </summary>
    public IReadOnlyList<string> TriggerCharacters => new[] { ".", "=" };

    private readonly ConcurrentDictionary<string, (int Jars, IReadOnlyList<SpringProperty> Properties)> _byVersion =
        new(StringComparer.Ordinal);

    public async Task<IReadOnlyList<CompletionItem>> GetCompletionsAsync(CompletionRequest request, CancellationToken cancellationToken)
    {
        if (request.Document.FilePath is not { } path || !IsApplicationProperties(path))
        {
            return Array.Empty<CompletionItem>();
        }

        if (SpringBootVersionFor(path) is not (var project, var version))
        {
            return Array.Empty<CompletionItem>();
        }

        // The token only stops the load from starting. Once it is running, Load finishes and still
        // fills the cache.
        IReadOnlyList<SpringProperty> properties = await Task.Run(() => Load(project, version), cancellationToken);
        return Complete(properties, request.Text, request.Offset);
    }

    /// <summary>
    /// Spring Boot reads <c>application.properties</c> and its profiled variants, so the editor never shows
    /// these completions in any other properties file.
    /// </summary>
    internal static bool IsApplicationProperties(string path)
    {
        string name = Path.GetFileName(path);
        // This also matches profile variants such as application-dev.properties, in any letter
        // case.
        return name.EndsWith(".properties", StringComparison.OrdinalIgnoreCase)
            && (name.StartsWith("application", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("bootstrap", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The completions for the line being typed: before the <c>=</c> the property names that extend it,
    /// after it the values for that property.
    /// </summary>
    internal static IReadOnlyList<CompletionItem> Complete(IReadOnlyList<SpringProperty> properties, string text, int offset)
    {
        // Searches back from the character before the caret. At offset 0, with text starting "\n",
        // this gives lineStart 1, past the caret; the check below clamps it so the slice cannot
        // run backwards.
        int lineStart = text.LastIndexOf('\n', Math.Max(0, offset - 1)) + 1;
        if (offset < lineStart)
        {
            lineStart = offset;
        }

        string line = text[lineStart..offset].TrimStart();
        if (line.StartsWith('#') || line.StartsWith('!'))
        {
            return Array.Empty<CompletionItem>();
        }

        // A key ends at the first '=' or ':', so a colon inside the value does not move the split.
        int separator = line.IndexOfAny(['=', ':']);
        // Only letters, digits and underscores form the word, so a hyphen or period ends it. For
        // "spring.jpa.show-s" the word is "s", and everything before it must match as a prefix.
        string word = TrailingWord(separator < 0 ? line : line[(separator + 1)..]);

        if (separator < 0)
        {
            // Only the remainder after the lead is inserted: with lead "spring.jpa." and the name
            // "spring.jpa.show-sql", the text "show-sql=" goes in.
            string lead = line[..^word.Length];
            // A name equal to the typed text is not offered again, and deprecated names sort after
            // current ones.
            return [.. properties
                .Where(p => p.Name.StartsWith(lead, StringComparison.OrdinalIgnoreCase) && p.Name.Length > lead.Length)
                .OrderBy(p => p.Deprecated).ThenBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => new CompletionItem(p.Name, CompletionItemKind.Property)
                {
                    Detail = (p.Deprecated ? "deprecated · " : "") + ShortType(p.Type) + (p.Default is { } d ? " = " + d : ""),
                    Documentation = p.Description,
                    InsertText = p.Name[lead.Length..] + "=",
                    FilterText = p.Name[lead.Length..],
                })];
        }

        string key = line[..separator].Trim();
        SpringProperty? property = properties.FirstOrDefault(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
        if (property is null)
        {
            return Array.Empty<CompletionItem>();
        }

        // Without hints, a Boolean property still gets true and false; any other type offers
        // nothing.
        IReadOnlyList<(string Value, string? Description)> values = property.Values.Count > 0
            ? property.Values
            : property.Type is "java.lang.Boolean" or "boolean"
                ? [("true", null), ("false", null)]
                : [];
        string valueLead = line[(separator + 1)..].TrimStart();
        // For "permit-a" after the separator, the word is "a" and typed is "permit-". Values are
        // matched against typed, and only their remainder is inserted.
        string typed = valueLead[..^Math.Min(word.Length, valueLead.Length)];
        return [.. values
            .Where(v => v.Value.StartsWith(typed, StringComparison.OrdinalIgnoreCase) && v.Value.Length > typed.Length)
            .Select(v => new CompletionItem(v.Value, CompletionItemKind.EnumMember)
            {
                Documentation = v.Description,
                InsertText = v.Value[typed.Length..],
                FilterText = v.Value[typed.Length..],
            })];
    }

    /// <summary>The partial word being typed at the end of <paramref name="text"/>, which the editor has not filtered on.</summary>
    private static string TrailingWord(string text)
    {
        int start = text.Length;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_'))
        {
            start--;
        }

        return text[start..];
    }

    /// <summary>Drops packages from class names, also inside a generic type, so <c>java.util.List&lt;java.lang.String&gt;</c> shows as <c>List&lt;String&gt;</c>.</summary>
    private static string ShortType(string? type) => type is null
        ? ""
        : Regex.Replace(type, @"\b(?:[a-z_][\w]*\.)+(?=[A-Z])", "");

    /// <summary>
    /// The nearest enclosing Maven project's directory and spring-boot version. A Gradle project names the
    /// version where it applies the plugin or imports the bill of materials, so Gradle buildfiles are
    /// searched for either.
    /// </summary>
    internal static (string Project, string Version)? SpringBootVersionFor(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        string? gradleProject = null;
        while (directory is not null)
        {
            string pom = Path.Combine(directory, "pom.xml");
            // Once a Gradle directory has been seen, a pom.xml further up is ignored. A pom found
            // first ends the search and returns null if it names no Spring Boot version, without
            // looking higher.
            if (gradleProject is null && File.Exists(pom))
            {
                try
                {
                    return MavenPom.Read(pom) is { SpringBootVersion: { } managed }
                        ? (directory, managed)
                        : null;
                }
                catch (Exception ex) when (ex is IOException or XmlException)
                {
                    return null;
                }
            }

            if (GradleBuild.BuildFiles.Any(f => File.Exists(Path.Combine(directory, f)))
                || GradleBuild.SettingsFiles.Any(f => File.Exists(Path.Combine(directory, f))))
            {
                foreach (string gradle in GradleBuild.BuildFiles.Select(f => Path.Combine(directory, f)).Where(File.Exists)!)
                {
                    if (GradleBuild.SpringBootDeclared(File.ReadAllText(gradle)) is { } managed)
                    {
                        // The project stays the innermost Gradle directory even when the version
                        // comes from an ancestor's buildfile, so a subproject's own build output
                        // is still read for its metadata.
                        return (gradleProject ?? directory, managed);
                    }
                }

                gradleProject ??= directory;
            }

            directory = Path.GetDirectoryName(directory);
        }

        return null;
    }

    private IReadOnlyList<SpringProperty> Load(string project, string version)
    {
        List<string> jars = MetadataJars(version).ToList();
        // The jar list is rebuilt on every request because its count is the cache's freshness
        // check. The project's own metadata is never cached, so a rebuild shows at once.
        if (_byVersion.TryGetValue(version, out (int Jars, IReadOnlyList<SpringProperty> Properties) cached) && cached.Jars == jars.Count)
        {
            return Merge(cached.Properties, ProjectMetadata(project));
        }

        // For duplicate names the first definition wins. Maven jars are listed before Gradle ones,
        // and a jar found in both caches counts twice but adds its properties once.
        Dictionary<string, SpringProperty> merged = new(StringComparer.Ordinal);
        Dictionary<string, string> classes = new(StringComparer.Ordinal);
        // Every class the jars ship, not just the enum types the metadata mentions, so that an enum declared
        // in another jar than the metadata can still be read.
        foreach (string jar in jars)
        {
            try
            {
                using ZipArchive zip = ZipFile.OpenRead(jar);
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith(".class", StringComparison.Ordinal))
                    {
                        classes.TryAdd(entry.FullName, jar);
                    }
                }

                if (zip.GetEntry("META-INF/spring-configuration-metadata.json") is { } metadataEntry)
                {
                    using Stream stream = metadataEntry.Open();
                    foreach (SpringProperty property in Parse(stream))
                    {
                        merged.TryAdd(property.Name, property);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
            }
        }

        // Enum constants are resolved only after every jar has been listed, since an enum may sit
        // in a jar listed later than the metadata that names it.
        List<SpringProperty> loaded = merged.Values.Select(p => WithEnumValues(p, classes)).ToList();
        _byVersion[version] = (jars.Count, loaded);
        return Merge(loaded, ProjectMetadata(project));
    }

    /// <summary>
    /// A value is offered by its name: Spring binds relaxed, so <c>api-security.mode=permit-all</c> is the
    /// form properties are written in, while the class records the Java constant (<c>PERMIT_ALL</c>).
    /// Properties without hints get the constants straight from the enum class.
    /// </summary>
    private static SpringProperty WithEnumValues(SpringProperty property, IReadOnlyDictionary<string, string> classes)
    {
        // Hinted values take precedence, and generic and java.* types are skipped without a
        // lookup.
        if (property.Values.Count > 0 || property.Type is not { } type || type.Contains('<') || type.StartsWith("java.", StringComparison.Ordinal))
        {
            return property;
        }

        // Nested class files carry a '$', so a type written with periods throughout resolves only
        // when it is top-level. An unresolved type leaves the property unchanged.
        string className = type.Replace('.', '/') + ".class";
        if (!classes.TryGetValue(className, out string? jar))
        {
            return property;
        }

        try
        {
            using ZipArchive zip = ZipFile.OpenRead(jar);
            using Stream stream = zip.GetEntry(className)!.Open();
            IReadOnlyList<string> constants = ClassFile.EnumConstants(stream);
            return constants.Count == 0
                ? property
                : property with { Values = constants.Select(c => (c.ToLowerInvariant().Replace('_', '-'), (string?)null)).ToList() };
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return property;
        }
    }

    /// <summary>
    /// The project's own properties win over the framework's: a name the project declares replaces the
    /// framework's entry of the same name.
    /// </summary>
    private static IReadOnlyList<SpringProperty> Merge(IReadOnlyList<SpringProperty> boot, IReadOnlyList<SpringProperty> own)
        => own.Count == 0 ? boot : own.Concat(boot.Where(b => !own.Any(o => o.Name == b.Name))).ToList();

    /// <summary>The metadata the project's own build produced, independent of the local repository.</summary>
    private static IReadOnlyList<SpringProperty> ProjectMetadata(string project)
    {
        // The first readable file wins: Maven's output first, then Gradle's compiled and resource
        // outputs. A file that fails to parse falls through to the next.
        foreach (string output in new[] { Path.Combine("target", "classes"), Path.Combine("build", "classes", "java", "main"), Path.Combine("build", "resources", "main") })
        {
            string metadata = Path.Combine(project, output, "META-INF", "spring-configuration-metadata.json");
            if (File.Exists(metadata))
            {
                try
                {
                    using FileStream stream = File.OpenRead(metadata);
                    return Parse(stream);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
                {
                }
            }
        }

        return Array.Empty<SpringProperty>();
    }

    /// <summary>The Spring Boot jars of <paramref name="version"/> where Maven (<c>org/springframework/boot</c>) and Gradle (<c>org.springframework.boot</c>) cached them.</summary>
    private static IEnumerable<string> MetadataJars(string version)
    {
        string maven = Path.Combine(
            Environment.GetEnvironmentVariable("MAVEN_REPOSITORY") is { Length: > 0 } repository
                ? repository
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".m2", "repository"),
            "org", "springframework", "boot");
        if (Directory.Exists(maven))
        {
            foreach (string artifact in SafeEnumerate(() => Directory.EnumerateDirectories(maven)))
            {
                // Only the plain jar of that exact version is taken, following Maven's
                // group/artifact/version layout.
                string jar = Path.Combine(artifact, version, Path.GetFileName(artifact) + "-" + version + ".jar");
                if (File.Exists(jar))
                {
                    yield return jar;
                }
            }
        }

        string gradle = Path.Combine(
            Environment.GetEnvironmentVariable("GRADLE_USER_HOME") is { Length: > 0 } home
                ? home
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".gradle"),
            "caches", "modules-2", "files-2.1", "org.springframework.boot");
        if (!Directory.Exists(gradle))
        {
            yield break;
        }

        foreach (string artifact in SafeEnumerate(() => Directory.EnumerateDirectories(gradle)))
        {
            string folder = Path.Combine(artifact, version);
            if (!Directory.Exists(folder))
            {
                continue;
            }

            // Gradle keeps each file below a further folder under the version, hence the recursive
            // search for the exact file name.
            foreach (string jar in SafeEnumerate(() => Directory.EnumerateFiles(folder, Path.GetFileName(artifact) + "-" + version + ".jar", SearchOption.AllDirectories)))
            {
                yield return jar;
            }
        }
    }

    internal static IEnumerable<string> SafeEnumerate(Func<IEnumerable<string>> list)
    {
        try
        {
            // ToList runs the enumeration inside the try, so an IOException or access error raised
            // lazily while walking a directory is swallowed here. Without it the error would
            // escape from the caller's loop, which is itself an iterator.
            return list().ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The properties of one metadata file: the names and descriptions, with the values its <c>hints</c> array lists.</summary>
    internal static IReadOnlyList<SpringProperty> Parse(Stream stream)
    {
        using JsonDocument document = JsonDocument.Parse(stream);
        JsonElement root = document.RootElement;
        Dictionary<string, List<(string Value, string? Description)>> hints = new(StringComparer.Ordinal);
        if (root.TryGetProperty("hints", out JsonElement hintElements) && hintElements.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement hint in hintElements.EnumerateArray())
            {
                if (hint.TryGetProperty("name", out JsonElement name)
                    && hint.TryGetProperty("values", out JsonElement values)
                    && values.ValueKind == JsonValueKind.Array)
                {
                    // A repeated hint name replaces the earlier one. Only scalar values are kept,
                    // which is why Scalar cannot return null for them below.
                    hints[name.GetString()!] = values.EnumerateArray()
                        .Where(v => v.TryGetProperty("value", out JsonElement value) && value.ValueKind is JsonValueKind.String or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Number)
                        .Select(v => (Scalar(v.GetProperty("value"))!, v.TryGetProperty("description", out JsonElement d) ? d.GetString() : null))
                        .ToList();
                }
            }
        }

        List<SpringProperty> properties = new();
        if (root.TryGetProperty("properties", out JsonElement propertyElements) && propertyElements.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement property in propertyElements.EnumerateArray())
            {
                if (property.TryGetProperty("name", out JsonElement name)
                    && name.GetString() is { Length: > 0 } key)
                {
                    // A property counts as deprecated when its flag is true or it carries any
                    // deprecation entry. Without hints it gets an empty list, so enum constants
                    // can be filled in later.
                    properties.Add(new SpringProperty(
                        key,
                        property.TryGetProperty("type", out JsonElement type) ? type.GetString() : null,
                        property.TryGetProperty("description", out JsonElement description) ? description.GetString() : null,
                        property.TryGetProperty("defaultValue", out JsonElement defaultValue) ? Scalar(defaultValue) : null,
                        property.TryGetProperty("deprecated", out JsonElement deprecated) && deprecated.ValueKind == JsonValueKind.True || property.TryGetProperty("deprecation", out _),
                        hints.TryGetValue(key, out List<(string, string?)>? values) ? values : new List<(string Value, string? Description)>()));
                }
            }
        }

        return properties;
    }

    /// <summary>
    /// Numbers keep their raw JSON text, so 0.75 or 8080 appear as written. Objects, arrays and
    /// null give no value.
    /// </summary>
    private static string? Scalar(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => value.GetRawText(),
        _ => null,
    };
}
