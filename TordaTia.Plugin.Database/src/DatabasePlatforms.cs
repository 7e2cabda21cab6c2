namespace TordaTia.Plugin.Database;

using System.Text.RegularExpressions;

// A platform's display name, short label and default schema. One record per platform.
internal sealed record PlatformInfo(DatabasePlatform Platform, string DisplayName, string Badge, string? DefaultSchema)
{
    // For SQL Server, a square-bracket identifier; the other dialects leave the name bare.
    public string Quote(string name) => Platform == DatabasePlatform.SqlServer ? $"[{name}]" : name;

    /// <summary>
    /// On SQL Server ("dbo", "Orders") gives [dbo].[Orders]; on other platforms it gives
    /// dbo.Orders. A null schema gives the name alone.
    /// </summary>
    public string Qualify(string? schema, string name) => schema is null ? Quote(name) : $"{Quote(schema)}.{Quote(name)}";
}

internal static partial class DatabasePlatforms
{
    /// <summary>
    /// Only PostgreSQL and SQL Server have a default schema. The importer fills it in for
    /// unqualified names.
    /// </summary>
    public static readonly IReadOnlyList<PlatformInfo> All =
    [
        new(DatabasePlatform.Iso, "ISO SQL", "SQL", null),
        new(DatabasePlatform.PostgreSql, "PostgreSQL", "PG", "public"),
        new(DatabasePlatform.SqlServer, "SQL Server", "MS", "dbo"),
        new(DatabasePlatform.MySql, "MySQL", "My", null),
        new(DatabasePlatform.MariaDb, "MariaDB", "Ma", null),
        new(DatabasePlatform.Oracle, "Oracle", "Ora", null),
        new(DatabasePlatform.Sqlite, "SQLite", "Lite", null),
    ];

    /// <summary>
    /// Throws InvalidOperationException for a platform not in All.
    /// </summary>
    public static PlatformInfo Get(DatabasePlatform platform) => All.First(p => p.Platform == platform);

    /// <summary>
    /// Case-insensitive and trimmed. Numeric strings outside the enum, such as "42", give null, as
    /// do null and empty input.
    /// </summary>
    public static DatabasePlatform? Parse(string? value) =>
        Enum.TryParse<DatabasePlatform>(value?.Trim(), ignoreCase: true, out var platform) && Enum.IsDefined(platform) ? platform : null;

    // The SQL Server version a target DSP names; null if the DSP isn't one of these.
    public static string? SqlServerVersion(string? dsp) =>
        dsp is null || DspName().Match(dsp) is not { Success: true } m
            ? null
            : m.Groups[1].Value switch
            {
                "Sql90" => "SQL Server 2005",
                "Sql100" => "SQL Server 2008",
                "Sql110" => "SQL Server 2012",
                "Sql120" => "SQL Server 2014",
                "Sql130" => "SQL Server 2016",
                "Sql140" => "SQL Server 2017",
                "Sql150" => "SQL Server 2019",
                "Sql160" => "SQL Server 2022",
                "Sql170" => "SQL Server 2025",
                "SqlAzure" or "SqlAzureV12" => "Azure SQL Database",
                "SqlDbFabric" => "Fabric SQL database",
                "SqlDw" => "Azure Synapse SQL",
                "SqlServerless" => "Azure Synapse SQL Serverless",
                "SqlDwUnified" => "Fabric Data Warehouse",
                _ => null,
            };

    // The default target DSP for the SQL Server family.
    public const string DefaultSqlServerDsp = "Microsoft.Data.Tools.Schema.Sql.Sql170DatabaseSchemaProvider";

    /// <summary>
    /// "Microsoft.Data.Tools.Schema.Sql.Sql170DatabaseSchemaProvider" captures "Sql170". The
    /// ".Sql." segment cannot match because \w stops at the dot.
    /// </summary>
    [GeneratedRegex(@"\.(Sql\w*?)DatabaseSchemaProvider$")]
    private static partial Regex DspName();
}
