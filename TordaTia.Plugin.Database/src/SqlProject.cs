using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace TordaTia.Plugin.Database;

/// <summary>
/// A SQL Database Project read from an <c>.sqlproj</c> file.
///
/// <para>Two project formats exist. The SDK-style one names the <c>Microsoft.Build.Sql</c> SDK
/// and, unless told otherwise, compiles every <c>.sql</c> file in its directory. The legacy one
/// compiles an explicit <c>Build</c> entry per file. Which one a project is comes from whether it
/// names the SDK.</para>
/// </summary>
internal sealed class SqlProject
{
    /// <summary>The extension an MSBuild project carries, shared by the SDK and the legacy format.</summary>
    public const string Extension = ".sqlproj";

    /// <summary>The <c>Microsoft.Build.Sql</c> SDK version a new project targets.</summary>
    public const string SdkVersion = "2.3.0";

    /// <summary>The project file itself.</summary>
    public required string Path { get; init; }

    /// <summary>Its directory, which every file glob is relative to.</summary>
    public string Directory => System.IO.Path.GetDirectoryName(this.Path)!;

    /// <summary>The project's name – <c>Name</c>, or failing that the file's.</summary>
    public required string Name { get; init; }

    /// <summary>The database this project builds for and deploys to.</summary>
    public DatabasePlatform Platform { get; init; }

    /// <summary>
    /// The DAC schema provider's type name on a <see cref="DatabasePlatform.SqlServer"/>
    /// project, which names the SQL Server version it targets.
    /// </summary>
    public string? Dsp { get; init; }

    /// <summary>
    /// The <c>Microsoft.Build.Sql</c> SDK version the project names, empty when it names none.
    /// Null for a legacy project.
    /// </summary>
    public string? Sdk { get; init; }

    /// <summary>
    /// Whether every <c>.sql</c> file in the project's directory compiles, beside the explicit
    /// entries. Only an SDK-style project does, and only when neither <c>EnableDefaultItems</c>
    /// nor <c>EnableDefaultSqlItems</c> is set to <c>false</c>.
    /// </summary>
    public bool DefaultItems { get; init; }

    /// <summary>The platform's connection syntax, vendor, label and driver requirement.</summary>
    public PlatformInfo PlatformInfo => DatabasePlatforms.Get(this.Platform);

    /// <summary>
    /// The title the dashboard gives the database – the SQL Server version a project's DSP
    /// names when it sets one, otherwise the platform's own name.
    /// </summary>
    public string PlatformName => this.Platform == DatabasePlatform.SqlServer
        ? DatabasePlatforms.SqlServerVersion(this.Dsp) ?? "SQL Server"
        : this.PlatformInfo.DisplayName;

    /// <summary>Whether a path names a project file.</summary>
    public static bool IsProjectFile(string path)
        => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>Reads a project from its file.</summary>
    public static SqlProject Read(string path)
        => Parse(System.IO.File.ReadAllText(path), System.IO.Path.GetFullPath(path));

    /// <summary>The scripts run before the main deployment plan, in the order they are listed.</summary>
    public IReadOnlyList<string> PreDeploy { get; init; } = [];

    /// <summary>The scripts run after the main deployment plan, in the order they are listed.</summary>
    public IReadOnlyList<string> PostDeploy { get; init; } = [];

    /// <summary>
    /// What the project builds against, in the document's own order: other projects,
    /// compiled dacpacs and packages.
    /// </summary>
    public IReadOnlyList<SqlReference> References { get; init; } = [];

    /// <summary>The <c>Include</c> values of the project's <c>Build</c> entries.</summary>
    public IReadOnlyList<string> BuildIncludes { get; init; } = [];

    /// <summary>The <c>Remove</c> values of the project's <c>Build</c> entries.</summary>
    public IReadOnlyList<string> BuildRemoves { get; init; } = [];

    /// <summary>
    /// The files this project compiles: the default items when enabled, plus every explicit
    /// <c>Build</c> entry, less the removed ones and the deployment scripts, sorted by path.
    /// </summary>
    public IReadOnlyList<string> BuildFiles()
    {
        List<string> files = [];
        if (this.DefaultItems && System.IO.Directory.Exists(this.Directory))
        {
            // Only a bin or obj directly under the project's directory is skipped, matched by
            // exact name. Deeper ones are kept.
            files.AddRange(System.IO.Directory.EnumerateFiles(this.Directory, "*.sql", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
            }).Where(f => System.IO.Path.GetRelativePath(this.Directory, f).Split(System.IO.Path.DirectorySeparatorChar)[0] is not ("bin" or "obj")));
        }
        foreach (string include in this.BuildIncludes)
        {
            files.AddRange(this.Expand(include));
        }
        // An entry found through two spellings must compile once.
        var removes = this.BuildRemoves.Select(Glob).ToList();
        // Deployment scripts run on their own, outside the compiled model.
        var deployment = new HashSet<string>(this.PreDeploy.Concat(this.PostDeploy), StringComparer.OrdinalIgnoreCase);
        // Full paths make two spellings of one file compare equal and line up with the stored
        // deployment paths. Removes are matched against the forward-slash relative path, as globs
        // are written.
        return files.Select(System.IO.Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(f => !deployment.Contains(f)
                && !removes.Any(r => r.IsMatch(this.Relative(f))))
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private string Relative(string path) => System.IO.Path.GetRelativePath(this.Directory, path).Replace('\\', '/');

    /// <summary>The files one include reaches, resolved against the project's directory.</summary>
    private IEnumerable<string> Expand(string include)
    {
        string spec = include.Replace('\\', '/');
        if (spec.IndexOfAny(['*', '?']) < 0)        // a single file, taken only when it exists
        {
            string file = System.IO.Path.Combine(this.Directory, spec);
            return System.IO.File.Exists(file) ? [file] : [];
        }
        // The search starts in the directory of the pattern's fixed prefix; the whole
        // relative path must then match the pattern.
        string prefix = spec[..spec.IndexOfAny(['*', '?'])];
        string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(
            this.Directory, prefix.Contains('/') ? prefix[..prefix.LastIndexOf('/')] : ""));
        // Enumerating a missing directory would throw, so a glob whose fixed part names no
        // existing directory yields nothing.
        if (!System.IO.Directory.Exists(root))
        {
            return [];
        }
        Regex glob = Glob(spec);
        // Every file under the root is listed at any depth, and the regex alone decides depth and
        // extension.
        return System.IO.Directory.EnumerateFiles(root, "*", new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
        }).Where(f => glob.IsMatch(System.IO.Path.GetRelativePath(this.Directory, f).Replace('\\', '/')));
    }

    /// <summary>MSBuild globbing: <c>**</c> any directories, <c>*</c> any name within one.</summary>
    internal static Regex Glob(string pattern)
    {
        string body = Regex.Escape(pattern.Replace('\\', '/'))
            .Replace("\\*\\*/", "(.*/)?")        // “**/” may match no directories at all
            .Replace("\\*\\*", ".*")
            .Replace("\\*", "[^/]*")
            .Replace("\\?", "[^/]");
        // Case is ignored, culture-invariantly, to agree with the case-insensitive path
        // comparisons in BuildFiles.
        return new Regex("^" + body + "$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Backslashes become slashes first, since off Windows GetFileNameWithoutExtension does not
    /// split on them. "..\Shared\Shared.sqlproj" gives "Shared".
    /// </summary>
    internal static string ReferenceName(string include)
        => System.IO.Path.GetFileNameWithoutExtension(include.Replace('\\', '/'));

    /// <summary>
    /// The version an SDK reference names when it is <c>Microsoft.Build.Sql</c>: the given
    /// version, else the part after a slash, else empty. Null for any other SDK.
    /// </summary>
    internal static string? SqlSdkVersion(string? sdk, string? version)
    {
        // "Microsoft.Build.Sql/2.3.0" gives "2.3.0" and "Microsoft.Build.Sql" gives "". An
        // explicit version wins over the slash part, and a null SDK yields null.
        string[] part = sdk?.Split('/') ?? [];
        if (part is not [var name, ..] || !name.Trim().Equals("Microsoft.Build.Sql", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return version ?? (part is [_, var v] ? v.Trim() : "");
    }

    /// <summary>
    /// The SQL SDK a project names – through the project's own <c>Sdk</c> attribute, an
    /// <c>Sdk</c> element or an SDK <c>Import</c> – or null for a legacy project.
    /// </summary>
    private static string? SdkOf(XElement root)
        => SqlSdkVersion((string?)root.Attribute("Sdk"), null)
            ?? root.Elements().Where(e => e.Name.LocalName == "Sdk")
                .Select(e => SqlSdkVersion((string?)e.Attribute("Name"), (string?)e.Attribute("Version"))).FirstOrDefault(v => v is not null)
            ?? root.Elements().Where(e => e.Name.LocalName == "Import")
                .Select(e => SqlSdkVersion((string?)e.Attribute("Sdk"), (string?)e.Attribute("Version"))).FirstOrDefault(v => v is not null);

    /// <summary>
    /// Parses a project's XML. Elements are matched by local name, so a project with or
    /// without the MSBuild namespace reads alike.
    /// </summary>
    internal static SqlProject Parse(string xml, string path)
    {
        var root = XDocument.Parse(xml).Root ?? throw new System.IO.InvalidDataException("The project file is empty.");
        string directory = System.IO.Path.GetDirectoryName(path)!;

        // The first property of that name in any group of that kind wins, conditional groups
        // included. A blank value counts as absent.
        string? text(string kind, string name)
            => root.Elements().Where(e => e.Name.LocalName == kind)
                .Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } found ? found : null;

        // Only items directly under a top-level ItemGroup are seen.
        IEnumerable<XElement> items(string kind)
            => root.Elements().Where(e => e.Name.LocalName == "ItemGroup")
                .Elements().Where(e => e.Name.LocalName == kind);

        // Entries without an Include, such as Remove-only ones, give null and are dropped by
        // OfType.
        string? value(XElement item) => (string?)item.Attribute("Include");

        // An include relative to the project file, with a backslash normalised.
        string resolve(string include)
            => System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, include.Replace('\\', System.IO.Path.DirectorySeparatorChar)));

        // References are grouped by kind, with projects first, then dacpacs, then packages.
        // Document order holds only within each kind.
        var references = new List<SqlReference>();
        foreach (XElement element in items("ProjectReference"))
        {
            string? include = (string?)element.Attribute("Include");
            if (include is { Length: > 0 })
            {
                references.Add(new SqlReference(ReferenceName(include), "project", resolve(include)));
            }
        }
        foreach (XElement element in items("ArtifactReference"))
        {
            string? include = (string?)element.Attribute("Include");
            if (include is { Length: > 0 })
            {
                references.Add(new SqlReference(ReferenceName(include), "dacpac", resolve(include)));
            }
        }
        foreach (XElement element in items("PackageReference"))
        {
            string? include = (string?)element.Attribute("Include");
            if (include is { Length: > 0 })
            {
                // A package has no file, so its path is null. The version comes from the
                // attribute, else a Version child, else nothing, which leaves "package " alone.
                references.Add(new SqlReference(include, "package " + (
                    (string?)element.Attribute("Version")
                    ?? element.Elements().FirstOrDefault(e => e.Name.LocalName == "Version")?.Value ?? ""), null));
            }
        }
        // An empty SDK version still marks the project as SDK-style; only null means legacy.
        string? sdk = SdkOf(root);
        // Deployment scripts are kept as full paths so BuildFiles can drop them by comparing
        // against its own full paths. Build includes and removes stay as written, since they may
        // be globs.
        var data = new SqlProject
        {
            Path = path,
            BuildRemoves = items("Build").Select(item => (string?)item.Attribute("Remove")).OfType<string>().ToList(),
            DefaultItems = sdk is not null && !IsFalse(text("PropertyGroup", "EnableDefaultItems"))
                && !IsFalse(text("PropertyGroup", "EnableDefaultSqlItems")),
            Name = text("PropertyGroup", "Name") ?? System.IO.Path.GetFileNameWithoutExtension(path),
            Platform = DatabasePlatforms.Parse(text("PropertyGroup", "DatabasePlatform")) ?? DatabasePlatform.SqlServer,
            Dsp = text("PropertyGroup", "DSP"),
            Sdk = sdk,
            PreDeploy = items("PreDeploy").Select(value).OfType<string>().Select(resolve).ToList(),
            PostDeploy = items("PostDeploy").Select(value).OfType<string>().Select(resolve).ToList(),
            References = references,
            BuildIncludes = items("Build").Select(value).OfType<string>().ToList(),
        };
        return data;
    }

    private static bool IsFalse(string? value)
        => string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

    /// <summary>Loads a project file for editing, with the line ending it uses.</summary>
    internal static (System.Xml.Linq.XDocument Document, string NewLine) Load(string path)
    {
        // A single CRLF anywhere makes the whole file CRLF on save, since the writer replaces
        // every line break with the chosen one.
        string text = System.IO.File.ReadAllText(path);
        // PreserveWhitespace: the document is written back, and an edit must leave the rest of the file as it was.
        return (XDocument.Parse(text, LoadOptions.PreserveWhitespace), text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n");
    }

    internal static void Save(System.Xml.Linq.XDocument document, string path, string newLine)
    {
        // The file is overwritten, without a byte order mark.
        using var stream = new System.IO.StreamWriter(path, false, new System.Text.UTF8Encoding(false));
        // The writer's own declaration is suppressed and the document's is copied as it stood, so
        // its encoding attribute survives.
        if (document.Declaration is { } declaration)
        {
            stream.Write(declaration + newLine);
        }
        var settings = new XmlWriterSettings
        {
            OmitXmlDeclaration = true,
            NewLineChars = newLine,
            NewLineHandling = NewLineHandling.Replace,
        };
        // Disposing the writer flushes it into the stream, so the XML lands before the final
        // newline written below.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            document.Root!.Save(writer);
        }
        // The writer adds no newline after the root, so one is added here to keep the file ending
        // in a newline.
        stream.Write(newLine);
    }

    /// <summary>Creates a new SDK-style project's file for the given platform.</summary>
    public static string NewProjectXml(string name, DatabasePlatform platform, Guid id)
    {
        var settings = new System.Text.StringBuilder();
        // The name goes into XML text, so it is escaped: "A&B" becomes "A&amp;B".
        settings.AppendLine($"    <Name>{Escape(name)}</Name>");
        if (platform == DatabasePlatform.SqlServer)
        {
            settings.AppendLine("    <DSP>Microsoft.Data.Tools.Schema.Sql.Sql170DatabaseSchemaProvider</DSP>");
            settings.AppendLine("    <ModelCollation>1033, CI</ModelCollation>");
        }
        else
        {
            settings.AppendLine("    <!-- The database TordaTia Studio builds and deploys this project for. -->");
            settings.AppendLine($"    <DatabasePlatform>{platform}</DatabasePlatform>");
        }
        // The tripled braces emit one literal brace on each side, so the upper-case GUID is
        // written inside {…}.
        settings.AppendLine($"    <ProjectGuid>{{{id.ToString().ToUpperInvariant()}}}</ProjectGuid>");
        // The settings lines carry their own four-space indent. TrimEnd drops the last newline so
        // no blank line precedes the closing tag, and ReplaceLineEndings turns AppendLine's
        // platform newline into LF everywhere.
        return $"""
            <?xml version="1.0" encoding="utf-8"?>
            <Project DefaultTargets="Build">
              <Sdk Name="Microsoft.Build.Sql" Version="{SdkVersion}" />
              <PropertyGroup>
            {settings.ToString().TrimEnd()}
              </PropertyGroup>
            </Project>

            """.ReplaceLineEndings("\n");
    }

    /// <summary>
    /// Rewrites the project's platform properties in place. A SQL Server project carries a DSP
    /// and no <c>DatabasePlatform</c>; any other platform carries <c>DatabasePlatform</c>.
    /// </summary>
    /// <param name="dsp">The SQL Server provider to keep, or null for the project's own.</param>
    public static void SetPlatform(string path, DatabasePlatform platform, string? dsp)
    {
        (XDocument document, string newLine) = Load(path);
        XElement root = document.Root!;
        XNamespace ns = root.Name.Namespace;
        // New elements take the root's namespace, because an element without it would be written
        // with an empty xmlns in a namespaced project. When there is no unconditional group, a new
        // one becomes the root's first child.
        XElement group = root.Elements().FirstOrDefault(e => e.Name.LocalName == "PropertyGroup" && e.Attribute("Condition") is null)
            ?? new XElement(ns + "PropertyGroup");
        if (group.Parent is null)
        {
            root.AddFirst(group);
        }

        // This searches every PropertyGroup, conditional ones too, so an existing property is
        // overwritten where it stands. Only a missing one goes into the unconditional group.
        XElement? Property(string name)
            => root.Elements().Where(e => e.Name.LocalName == "PropertyGroup")
                .Elements().FirstOrDefault(e => e.Name.LocalName == name);

        // Overwrites the property where it is, or adds it to the main group when absent.
        void SetProperty(string name, string value)
        {
            XElement? result = Property(name);
            if (result is not null)
            {
                result.Value = value;
            }
            else
            {
                AddProperty(group, ns + name, value);
            }
        }

        if (platform == DatabasePlatform.SqlServer)
        {
            Property("DatabasePlatform")?.Remove();
            // Precedence is the given provider, then the project's existing DSP, then the same
            // default a new project gets. The existing value is read before it is overwritten.
            SetProperty("DSP", dsp ?? Property("DSP")?.Value
                ?? "Microsoft.Data.Tools.Schema.Sql.Sql170DatabaseSchemaProvider");
        }
        else
        {
            // Any DSP already present is left in place.
            SetProperty("DatabasePlatform", platform.ToString());
        }
        Save(document, path, newLine);
    }

    /// <summary>
    /// Adds a property element to a group. The indentation before the last element is mirrored
    /// so the new one lines up with the rest.
    /// </summary>
    private static void AddProperty(System.Xml.Linq.XElement group, System.Xml.Linq.XName name, string value)
    {
        var element = new XElement(name, value);
        XElement? last = group.Elements().LastOrDefault();
        if (last is not null)
        {
            // The whitespace after the last line break before the last element is copied. "\n
            // <A/>\n  </G>" becomes "\n    <A/>\n    <B>v</B>\n  </G>", and the closing tag keeps
            // its own indent.
            string indent = last.PreviousNode is XText text && text.Value.Contains('\n') ? text.Value[text.Value.LastIndexOf('\n')..] : "\n    ";
            last.AddAfterSelf(new XText(indent), element);
        }
        else
        {
            // A group with no elements, such as a new one, gets the element with no surrounding
            // whitespace.
            group.Add(element);
        }
    }

    /// <summary>Escapes XML text.</summary>
    private static string Escape(string text) => new XText(text).ToString();
}
