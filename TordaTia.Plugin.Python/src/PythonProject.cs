/*
 * Reads a Python project's name, version and declared dependencies from pyproject.toml, or from
 * requirements.txt when pyproject.toml yields no dependencies. A small line-based reader turns the
 * TOML text into a map from dotted table name to keys, each holding a list of quoted strings.
 * Dependency lists from the project, optional-dependencies, dependency-groups and Poetry tables
 * are then each run through one requirement regex. Every dependency gets a group label: "main", an
 * extra or group name, or "dev".
 */
using System.Text.RegularExpressions;

namespace TordaTia.Plugin.Python;

// pyproject.toml / requirements txt declare dependencies instead of a compile graph.
internal sealed partial record PythonProject(
    string? Name,
    string? Version,
    IReadOnlyList<PythonDependency> Dependencies)
{
    public static PythonProject Read(string folder)
    {
        var pyproject = Path.Combine(folder, "pyproject.toml");
        var requirements = Path.Combine(folder, "requirements.txt");
        var project = File.Exists(pyproject)
            ? ParsePyproject(File.ReadAllText(pyproject))
            : new PythonProject(null, null, Array.Empty<PythonDependency>());

        // requirements.txt is a fallback only: any dependency found in pyproject.toml leaves it
        // unread.
        if (project.Dependencies.Count == 0 && File.Exists(requirements))
            project = project with { Dependencies = ParseRequirements(File.ReadAllText(requirements), "main") };
        return project;
    }

    // A constrained [table] / key = value reader: enough for declared project metadata.
    public static PythonProject ParsePyproject(string toml)
    {
        var tables = Toml(toml);
        var dependencies = new List<PythonDependency>();

        // PEP 621 dependencies are "main"; each optional-dependencies key (an extra) and each
        // dependency-groups key becomes that entry's group.
        foreach (var requirement in tables.GetValueOrDefault("project")?.GetValueOrDefault("dependencies") ?? [])
            dependencies.Add(Requirement(requirement, "main"));
        foreach (var (extra, requirements) in tables.GetValueOrDefault("project.optional-dependencies") ?? [])
            dependencies.AddRange(requirements.Select(r => Requirement(r, extra)));
        foreach (var (group, requirements) in tables.GetValueOrDefault("dependency-groups") ?? [])
            dependencies.AddRange(requirements.Select(r => Requirement(r, group)));
        foreach (var (table, group) in new (string Table, string Group)[]
                     { ("tool.poetry.dependencies", "main"), ("tool.poetry.dev-dependencies", "dev"), ("tool.poetry.group.dev.dependencies", "dev") })
        {
            foreach (var (name, specifiers) in tables.GetValueOrDefault(table) ?? [])
            {
                // Poetry lists the interpreter constraint as a "python" key, which is not a
                // package.
                if (name.Equals("python", StringComparison.OrdinalIgnoreCase)) continue;
                // The specifier is the key's first string: "^1.0" for a string value, the version
                // of an inline table, or null when an inline table has no version.
                dependencies.Add(new PythonDependency(name, specifiers.FirstOrDefault(), group));
            }
        }

        return new PythonProject(
            Scalar(tables, "project", "name") ?? Scalar(tables, "tool.poetry", "name"),
            Scalar(tables, "project", "version") ?? Scalar(tables, "tool.poetry", "version"),
            dependencies);
    }

    public static List<PythonDependency> ParseRequirements(string text, string group)
        => [.. text.Split('\n').Select(line => line.Split('#')[0].Trim()).Where(line => line.Length > 0 && !line.StartsWith('-')).Select(line => Requirement(line, group))];

    private static PythonDependency Requirement(string requirement, string group)
    {
        // For "requests[security]>=2.0; python_version<'3.8'" the name is "requests", the extras
        // are skipped and the specifier stops at ';', giving ">=2.0"; "pkg @ url" yields no
        // specifier.
        var match = RequirementParts().Match(requirement);
        var specifier = match.Groups["specifier"].Value.Trim();
        return new PythonDependency(match.Groups["name"].Value, specifier.Length > 0 ? specifier : null, group);
    }

    private static Dictionary<string, Dictionary<string, List<string>>> Toml(string toml)
    {
        var tables = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.Ordinal);
        // Keys before any header go into the table named "".
        var table = "";
        string? pendingKey = null;
        var pending = new List<string>();
        foreach (var raw in toml.Split('\n'))
        {
            var line = StripComment(raw).Trim();
            // Inside a multi-line array, each line adds its quoted strings until a line closes the
            // array.
            if (pendingKey is not null)
            {
                pending.AddRange(Strings(line));
                if (ClosesArray(line)) { Values(tables, table)[pendingKey] = pending; pendingKey = null; }
                continue;
            }
            var header = TableHeader().Match(line);
            if (header?.Success == true)
            {
                // Quotes and spaces are removed, so [tool."poetry".dependencies] is stored as
                // tool.poetry.dependencies.
                table = header.Groups[1].Value.Replace("\"", "").Replace(" ", "");
                // A header registers its table even if no keys follow.
                Values(tables, table);
                continue;
            }
            var pair = KeyValue().Match(line);
            if (pair?.Success != true) continue;
            var key = pair.Groups["key"].Value.Trim().Trim('"');
            var value = pair.Groups["value"].Value.Trim();
            if (value.StartsWith('['))
            {
                if (ClosesArray(value)) Values(tables, table)[key] = Strings(value);
                else { pendingKey = key; pending = Strings(value); }
            }
            else if (value.StartsWith('{'))
            {
                var version = InlineVersion().Match(value);
                // Only an inline table's version is kept: { version = "^2.0", optional = true }
                // gives ["^2.0"], { path = "../x" } gives an empty list.
                Values(tables, table)[key] = version.Success ? [version.Groups[1].Value] : [];
            }
            else Values(tables, table)[key] = Strings(value);
        }
        return tables;
    }

    private static Dictionary<string, List<string>> Values(Dictionary<string, Dictionary<string, List<string>>> tables, string table)
    {
        if (!tables.TryGetValue(table, out var values)) tables[table] = values = new(StringComparer.Ordinal);
        return values;
    }

    /// <summary>
    /// Quoted text is removed first, so "uvicorn[standard]" does not end the array.
    /// </summary>
    private static bool ClosesArray(string text) => QuotedString().Replace(text, "").Contains(']');
    /// <summary>
    /// Group 1 holds a double-quoted value, group 2 a single-quoted one.
    /// </summary>
    private static List<string> Strings(string text) => [.. QuotedString().Matches(text).Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)];
    private static string? Scalar(Dictionary<string, Dictionary<string, List<string>>> tables, string table, string key)
        => tables.GetValueOrDefault(table)?.GetValueOrDefault(key) is [var value] ? value : null;

    // A `#` inside a string value is not a comment.
    private static string StripComment(string line)
    {
        char quote = '\0';
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // While inside quotes, everything up to the matching quote is skipped, so name = "a#b"
            // # c becomes name = "a#b".
            if (quote != '\0') { if (c == quote) quote = '\0'; continue; }
            if (c is '"' or '\'') quote = c;
            else if (c == '#') return line[..i];
        }
        return line;
    }

    [GeneratedRegex("^\\[\\s*([^\\[\\]]+?)\\s*\\]$")]
    private static partial Regex TableHeader();
    [GeneratedRegex("^(?<key>\"[^\"]+\"|[\\w.\\-]+)\\s*=\\s*(?<value>.+)$")]
    private static partial Regex KeyValue();
    [GeneratedRegex("\"([^\"]*)\"|'([^']*)'")]
    private static partial Regex QuotedString();
    [GeneratedRegex("version\\s*=\\s*\"([^\"]*)\"")]
    private static partial Regex InlineVersion();
    [GeneratedRegex("^\\s*(?<name>[A-Za-z0-9][A-Za-z0-9._\\-]*)\\s*(?:\\[[^\\]]*\\])?\\s*(?<specifier>[^;@]*)")]
    private static partial Regex RequirementParts();
}
