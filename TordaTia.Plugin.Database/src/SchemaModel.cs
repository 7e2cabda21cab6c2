using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace TordaTia.Plugin.Database;

internal sealed class SqlColumn
{
    public required string Name { get; init; }
    public required string Type { get; init; }
    /// <summary>
    /// A column whose nullability is not stated counts as nullable.
    /// </summary>
    public bool Nullable { get; init; } = true;
    public string? Default { get; init; }
}

internal sealed class SqlForeignKey
{
    public string? Name { get; init; }
    public required string ReferencedTable { get; init; }
    /// <summary>The two-part name the <c>CONSTRAINT</c> clause resolved to. Null for a foreign key carried in by hand.</summary>
    internal SqlName? Target { get; init; }
    public List<string> Columns { get; init; } = [];
    public List<string> ReferencedColumns { get; init; } = [];
}

internal sealed class SqlObject
{
    public required SqlObjectKind Kind { get; init; }
    public string? Schema { get; init; }
    public required string Name { get; init; }
    public required string File { get; set; }
    public int Line { get; init; }
    public int Column { get; init; }
    public List<SqlColumn>? Columns { get; set; }
    public List<string> PrimaryKey { get; init; } = [];
    public List<SqlForeignKey> ForeignKeys { get; init; } = [];
    public List<string> IndexColumns { get; init; } = [];
    public List<string> References { get; init; } = [];
    public string? Table { get; init; }
    public required string Definition { get; init; }
    /// <summary>
    /// Derived from Schema and Name, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string QualifiedName => Schema is null ? Name : Schema + "." + Name;

    // The names as the script has them, case, quote marks and all. Everything above is the
    // model's opinion about what was meant; this is what the script actually says, which is what
    // navigation and rename need. Being internal, none of it is serialised.
    internal required SqlName NameAsWritten { get; init; }

    internal SqlName? TableAsWritten { get; init; }

    internal List<SqlName> ReferencesAsWritten { get; init; } = [];

    internal List<(string Name, SqlToken? Token)> IndexColumnsAsWritten { get; init; } = [];

    /// <summary>
    /// A routine's argument list exactly as it was written between the parentheses, parameter modes
    /// and defaults included; <c>Columns</c> records only a column's name, type and nullability.
    /// </summary>
    internal string? Arguments { get; init; }
}

internal sealed class SchemaModel
{
    public const string Extension = ".dbschema.json";

    /// <summary>
    /// Enums are written by name and properties in camel case. The relaxed encoder leaves
    /// characters such as &lt; and non-ASCII letters unescaped in the file.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // A list that is present but empty is the same thing as one that is absent, so empty
        // collections are not written at all.
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    // This applies to any property whose type implements the non-generic
                    // ICollection, which List<T> does. Such a property is written only when it has
                    // items. A null value fails the pattern too, so an empty Columns and a null
                    // one both come out absent.
                    foreach (var property in info.Properties.Where(
                                 p => typeof(ICollection).IsAssignableFrom(p.PropertyType)))
                        property.ShouldSerialize = (_, value) => value is ICollection { Count: > 0 };
                },
            },
        },
    };

    public required string Project { get; init; }

    public required DatabasePlatform Platform { get; init; }

    public List<SqlObject> Objects { get; init; } = [];

    /// <summary>Scripts in the deploy folder, which are part of the project rather than being objects.</summary>
    public List<string> PreDeploy { get; init; } = [];

    public List<string> PostDeploy { get; init; } = [];

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Where a project's model is written: beside the build output.</summary>
    public static string PathFor(SqlProject project, string? configuration) =>
        Path.Combine(project.Directory, "bin", configuration ?? "Debug", project.Name + Extension);
}

/// <summary>
/// On PostgreSql, bare Orders gives "orders" and quoted "Orders" stays "Orders". On SqlServer both
/// give "ORDERS". On a platform not listed, bare gives "ORDERS" and quoted keeps its case.
/// </summary>
internal static class SqlNames
{
    /// <summary>
    /// How a name is held in its catalogue. Some platforms fold every name to upper case; on the
    /// others a quoted name keeps its case, while a bare one is folded.
    /// </summary>
    public static string Key(DatabasePlatform platform, string value, bool quoted) => platform switch
    {
        DatabasePlatform.SqlServer or DatabasePlatform.Oracle or DatabasePlatform.Sqlite
            => value.ToUpperInvariant(),
        _ when quoted => value,
        DatabasePlatform.PostgreSql => value.ToLowerInvariant(),
        _ => value.ToUpperInvariant(),
    };

    /// <summary>
    /// Only a QuotedName token keeps its case; every other token kind is folded as bare.
    /// </summary>
    public static string Key(DatabasePlatform platform, SqlToken part) =>
        Key(platform, part.Value, part.Kind == SqlTokenKind.QuotedName);
}
