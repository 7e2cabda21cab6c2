using System.Text.Json;
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// CMake presets: the supported way for a project to say how it is configured
/// for the build. What is here is what makes a configure behave the same
/// from every IDE: the configure presets that apply, the build preset that
/// goes with each, and the environment variables a preset carries.
///
/// Whether a preset applies is decided by its `condition`s, evaluated here
/// rather than recorded.
/// </summary>
internal sealed partial class CMakePresets
{
    /// <summary>Both files cmake reads, `CMakePresets.json` first.</summary>
    public static readonly string[] FileNames = ["CMakePresets.json", "CMakeUserPresets.json"];

    /// <summary>How deep an `inherits` chain is followed.</summary>
    private const int MaximumDepth = 16;

    /// <summary>The configure presets, by name.</summary>
    private readonly Dictionary<string, JsonElement> _configure = new(StringComparer.Ordinal);

    /// <summary>The build presets, in the order they were read.</summary>
    private readonly List<JsonElement> _build = [];

    /// <summary>Where the `CMakeLists.txt` being configured is: the directory
    /// `${sourceDir}` and `${sourceParentDir}` mean.</summary>
    private readonly string _sourceDirectory;

    /// <summary>Declaration order: the first configure preset is what the
    /// selector shows first.</summary>
    private readonly List<string> _order = [];

    private CMakePresets(string sourceDirectory) => _sourceDirectory = sourceDirectory;

    /// <summary>
    /// Every file cmake reads, in the order it reads them, from
    /// `sourceDirectory`. Null when there isn't one.
    /// </summary>
    public static CMakePresets? Read(string sourceDirectory)
    {
        CMakePresets? presets = new(sourceDirectory);
        var any = false;
        foreach (var path in FileNames.Select(f => Path.Combine(sourceDirectory, f))
                                      .Where(File.Exists))
        {
            try
            {
                // Comments and trailing commas are allowed so that a file containing either still
                // parses, rather than being dropped whole by the catch below.
                using var document = JsonDocument.Parse(
                    File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip,
                        AllowTrailingCommas = true });
                // Cloned because the stored presets are read long after the using disposes this
                // document.
                presets.Add(document.RootElement.Clone());
                any = true;
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
            {
                // Unreadable or not the JSON it claims to be: no presets from
                // that file rather than a configure that refuses to run.
            }
        }
        // Null also when every file found failed to parse.
        return any ? presets : null;
    }

    /// <summary>
    /// Merges one file's presets. It is called once per file in read order, and a file without
    /// either array adds nothing.
    /// </summary>
    private void Add(JsonElement root)
    {
        if (root.TryGetProperty("configurePresets", out var configure)
            && configure.ValueKind == JsonValueKind.Array)
            foreach (var preset in configure.EnumerateArray())
            {
                var name = String(preset, "name");
                // The first preset with a name keeps it, so a same-named one from
                // CMakeUserPresets.json is ignored and _order gets each name once. Presets without
                // a string name are skipped.
                if (name != null && _configure.TryAdd(name, preset)) _order.Add(name);
            }

        // Build presets from both files are appended in read order, which is the order
        // BuildPresetFor searches.
        if (root.TryGetProperty("buildPresets", out var build)
            && build.ValueKind == JsonValueKind.Array)
            _build.AddRange(build.EnumerateArray());
    }

    /// <summary>The configure presets on offer: the visible ones whose
    /// <c>condition</c> applies, in declaration order.
    /// </summary>
    public IReadOnlyList<CMakeConfigurePreset> ConfigurePresets =>
        _order.Where(name => Bool(_configure[name], "hidden") != true && ConditionMet(name))
              .Select(name => new CMakeConfigurePreset(name,
                  BinaryDirectory(name),
                  Property(name, "generator") is { ValueKind: JsonValueKind.String } generator
                      ? generator.GetString() : null))
              .ToList();

    /// <summary>The first visible build preset for a configure preset, as
    /// `cmake --build` takes it. Null when the project gives none for it.
    /// </summary>
    public string? BuildPresetFor(string configurePreset) =>
        _build.Where(preset =>
                  Bool(preset, "hidden") != true &&
                  String(preset, "configurePreset") == configurePreset)
              .Select(preset => String(preset, "name"))
              .FirstOrDefault();

    /// <summary>The first value a preset and the presets it inherits from
    /// give `property`: a preset's own value is its last word on it, down to
    /// the first preset to answer. Depth-limited because a project controls
    /// the inherits list and a cycle in it would be a stack overflow.
    /// </summary>
    private JsonElement? Property(string name, string property, int depth = 0)
    {
        // An unknown name, or a chain deeper than MaximumDepth, answers null, so a cycle in
        // inherits ends as a missing value.
        if (depth > MaximumDepth || !_configure.TryGetValue(name, out var preset)) return null;
        // A preset's own member wins even when its value is JSON null. An object such as
        // environment is taken whole, not merged with its parents'.
        if (preset.TryGetProperty(property, out var own)) return own;
        // Parents are tried in listed order, each with its whole chain, before the next one.
        foreach (var inherited in Inherits(preset))
            if (Property(inherited, property, depth + 1) is { } found) return found;
        return null;
    }

    /// <summary>Whichever of `inherits` a preset has: one name, or several
    /// (first to answer wins).</summary>
    private static IEnumerable<string> Inherits(JsonElement preset)
    {
        if (!preset.TryGetProperty("inherits", out var value)) return [];
        if (value.ValueKind == JsonValueKind.String) return [value.GetString()!];
        return value.ValueKind != JsonValueKind.Array
            ? []
            : value.EnumerateArray()
                   .Where(i => i.ValueKind == JsonValueKind.String)
                   .Select(i => i.GetString()!);
    }

    /// <summary>Where the preset puts what it builds, `${sourceDir}` and the
    /// other macros already replaced. Null when it doesn't say.</summary>
    private string? BinaryDirectory(string name)
    {
        if (Property(name, "binaryDir") is not { ValueKind: JsonValueKind.String } directory) return null;
        var expanded = Expand(directory.GetString()!, name);
        // Relative directories are resolved against the source directory and normalised: source
        // /src/app, binaryDir "../out/${presetName}" and preset debug give /src/out/debug.
        return Path.GetFullPath(Path.IsPathRooted(expanded)
            ? expanded
            : Path.Combine(_sourceDirectory, expanded));
    }

    /// <summary>Whether a preset's <c>condition</c> applies: a preset without
    /// one always does, and one the plugin doesn't know how to judge is kept
    /// rather than switched off.</summary>
    private bool ConditionMet(string name) =>
        Property(name, "condition") is not { } condition || Evaluate(condition, name);

    private bool Evaluate(JsonElement condition, string preset)
    {
        if (condition.ValueKind is JsonValueKind.True or JsonValueKind.False) return condition.GetBoolean();
        // A null condition counts as met, as a missing one does.
        if (condition.ValueKind == JsonValueKind.Null) return true;

        string? ExpandProperty(string property) =>
            String(condition, property) is not { } value ? null : Expand(value, preset);

        // A condition without a string type falls to the default and is met. A missing lhs or rhs
        // compares as null, so two missing sides are equal. const without a boolean value is true,
        // and not without a nested condition is true.
        return String(condition, "type") switch
        {
            "const" => Bool(condition, "value") ?? true,
            "equals" => ExpandProperty("lhs") == ExpandProperty("rhs"),
            "notEquals" => ExpandProperty("lhs") != ExpandProperty("rhs"),
            "inList" => condition.TryGetProperty("list", out var items)
                        && items.EnumerateArray().Any(i =>
                               i.GetString() is { } text && Expand(text, preset) == ExpandProperty("string")),
            "notInList" => !condition.TryGetProperty("list", out var items)
                           || !items.EnumerateArray().Any(i =>
                                  i.GetString() is { } text && Expand(text, preset) == ExpandProperty("string")),
            "allOf" => Conditions().All(c => Evaluate(c, preset)),
            "anyOf" => Conditions().Any(c => Evaluate(c, preset)),
            "not" => !(condition.TryGetProperty("condition", out var nested)
                      && Evaluate(nested, preset)),
            // A condition type this plugin doesn't know is kept rather than
            // switching the preset off.
            _ => true,
        };

        // Empty when conditions is missing or not an array, so allOf is then met and anyOf is not.
        IEnumerable<JsonElement> Conditions() =>
            condition.TryGetProperty("conditions", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray()
                : [];
    }

    /// <summary>
    /// `${name}`, `${env:name}` and `$penv{name}`, as they are written and
    /// where they mean it; `sourceDir` is the directory of the
    /// `CMakeLists.txt` being configured.
    /// </summary>
    internal string Expand(string text, string preset) =>
        Macro().Replace(text, match =>
        {
            // Both alternatives of the pattern capture into the same name group, and only one of
            // them matches.
            var name = match.Groups["name"].Value;
            // $env{} looks in the preset's environment first, then the process's. $penv{} goes
            // straight to the process. An unset variable becomes an empty string.
            if (match.Groups["env"].Success)
                return match.Groups["env"].Value == "env" &&
                       Property(preset, "environment") is { ValueKind: JsonValueKind.Object } environment &&
                       environment.TryGetProperty(name, out var value) &&
                       value.ValueKind == JsonValueKind.String
                    ? value.GetString()!
                    : Environment.GetEnvironmentVariable(name) ?? "";

            // Replacements aren't expanded again, so a macro inside a substituted value stays as
            // written.
            return name switch
            {
                "sourceDir" => _sourceDirectory,
                "sourceParentDir" => Path.GetDirectoryName(_sourceDirectory) ?? _sourceDirectory,
                "sourceDirName" => Path.GetFileName(_sourceDirectory),
                "presetName" => preset,
                "generator" => Property(preset, "generator")?.GetString() ?? "",
                "hostSystemName" => OperatingSystem.IsWindows()
                    ? "Windows"
                    : OperatingSystem.IsMacOS() ? "Darwin" : "Linux",
                "fileDir" => _sourceDirectory,
                "dollar" => "$",
                "pathListSep" => Path.PathSeparator.ToString(),
                // A macro this plugin hasn't been shipped for is left in the
                // text, which is what CMake does with one it doesn't know.
                _ => match.Value,
            };
        });

    /// <summary>
    /// A name is one or more characters without a closing brace, so ${} and an unclosed ${ are left
    /// as text.
    /// </summary>
    [GeneratedRegex(@"\$(?:(?<env>env|penv)\{(?<name>[^}]+)\}|\{(?<name>[^}]+)\})")]
    private static partial Regex Macro();

    /// <summary>A string member of a JSON object, null if it isn't there.</summary>
    private static string? String(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>A boolean member of a JSON object, null if it isn't there.</summary>
    private static bool? Bool(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(property, out var value) &&
        value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : null;
}
