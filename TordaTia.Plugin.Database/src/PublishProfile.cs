/*
 * Reads and writes publish profiles as MSBuild XML, and converts between saved DatabaseConnection
 * records and connection strings. Read searches the whole document for properties by local name,
 * so namespace and nesting do not matter, and missing flags take PublishOptions defaults. Save
 * edits an existing file through SqlProject.Load and SqlProject.Save, keeping its newline style,
 * or else builds a new Project, and writes its properties into the first PropertyGroup.
 * ConnectionString builds a string per platform. MatchConnection parses a string, infers its
 * platform, splits host, port and service, and returns a matching saved connection or a new one.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace TordaTia.Plugin.Database;

/// <summary>
/// A .publish.xml publish profile: what to publish and where, kept as MSBuild properties.
/// </summary>
internal sealed class PublishProfile
{
    /// <summary>
    /// IsProfile compares against this ignoring case, so "Db.PUBLISH.XML" counts as a profile.
    /// </summary>
    public const string Extension = ".publish.xml";
    /// <summary>
    /// Used only when Save creates a new file; an existing file keeps its root's namespace.
    /// </summary>
    static readonly XNamespace MsBuild = "http://schemas.microsoft.com/developer/msbuild/2003";

    /// <summary>The database the profile targets.</summary>
    public string? TargetDatabaseName { get; set; }
    /// <summary>Where to publish, as a connection string.</summary>
    public string? TargetConnectionString { get; set; }
    public string? DeployScriptFileName { get; set; }
    /// <summary>
    /// Starts as a fresh PublishOptions, so Options is non-null unless a caller assigns null.
    /// </summary>
    public PublishOptions Options { get; set; } = new PublishOptions();

    public static bool IsProfile(string path) => path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase);

    public static PublishProfile Read(string path)
    {
        // A missing file or malformed XML throws from XDocument.Load, and nothing here catches it.
        var document = XDocument.Load(path);
        // Takes the first element anywhere under the root with this local name, trimmed; blank
        // text counts as absent, so "<TargetDatabaseName>  </TargetDatabaseName>" yields null.
        string? Value(string name) => document.Root?.Descendants()
            .FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() is { Length: > 0 } text ? text : null;
        // Only "true" in any case reads as true; other text such as "yes" or "1" reads as false,
        // and a missing element gives the fallback.
        bool Bool(string name, bool fallback)
        {
            var text = Value(name);
            return text is null ? fallback : text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        var defaults = new PublishOptions();
        // A property missing from the file stays null, and Save then removes that element.
        return new PublishProfile
        {
            TargetDatabaseName = Value("TargetDatabaseName"),
            TargetConnectionString = Value("TargetConnectionString"),
            DeployScriptFileName = Value("DeployScriptFileName"),
            Options = new PublishOptions
            {
                BlockOnPossibleDataLoss = Bool("BlockOnPossibleDataLoss", defaults.BlockOnPossibleDataLoss),
                DropObjectsNotInSource = Bool("DropObjectsNotInSource", defaults.DropObjectsNotInSource),
            },
        };
    }

    public void Save(string path)
    {
        var newline = Environment.NewLine;
        XDocument document;
        // SqlProject.Load also returns the file's line-ending style, so a rewrite keeps it.
        if (File.Exists(path))
        {
            (document, newline) = SqlProject.Load(path);
        }
        else
        {
            // A new file gets an XML declaration, a Project root in the MSBuild namespace and one
            // empty PropertyGroup.
            document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement(MsBuild + "Project", new XAttribute("ToolsVersion", "Current"), new XElement(MsBuild + "PropertyGroup")));
        }

        // Everything the plugin knows about goes into the first PropertyGroup.
        XElement? existing = document.Root;
        // New elements take the root's namespace, so they match the file whatever namespace it
        // uses.
        var ns = existing.Name.Namespace;
        var group = existing.Elements().FirstOrDefault(e => e.Name.LocalName == "PropertyGroup")
            ?? new XElement(ns + "PropertyGroup");
        // A newly made group has no parent; putting it first under the root makes it the first
        // PropertyGroup on later saves.
        if (group.Parent is null)
            existing.AddFirst(group);

        // A null value removes the element; otherwise the first direct child with that name is
        // updated or a new one is appended. Copies in other PropertyGroups are left as they are.
        static void Set(XElement group, XNamespace ns, string name, string? value)
        {
            var element = group.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            if (value is null)
            {
                element?.Remove();
                return;
            }
            if (element is null)
                group.Add(new XElement(ns + name, value));
            else
                element.Value = value;
        }
        // Keeps any existing IncludeCompositeObjects value and writes "True" only when the element
        // is absent.
        Set(group, ns, "IncludeCompositeObjects", group.Elements().FirstOrDefault(e => e.Name.LocalName == "IncludeCompositeObjects")?.Value ?? "True");
        Set(group, ns, "TargetDatabaseName", TargetDatabaseName);
        Set(group, ns, "DeployScriptFileName", DeployScriptFileName);
        Set(group, ns, "TargetConnectionString", TargetConnectionString);
        // Written as "True"/"False"; Read accepts either case.
        Set(group, ns, "BlockOnPossibleDataLoss", Options.BlockOnPossibleDataLoss ? "True" : "False");
        Set(group, ns, "DropObjectsNotInSource", Options.DropObjectsNotInSource ? "True" : "False");
        Set(group, ns, "ProfileVersionNumber", "1");

        SqlProject.Save(document, path, newline);
    }

    /// <summary>
    /// The connection string for a saved connection, in the keywords of its platform's driver.
    /// </summary>
    public static string ConnectionString(DatabaseConnection connection)
    {
        if (connection.Platform == DatabasePlatform.Sqlite)
            return "Data Source=" + Quote(connection.Host);
        if (connection.Platform == DatabasePlatform.SqlServer)
        {
            // A nonzero port is appended after a comma, e.g. host "db", port 1444 gives "db,1444";
            // port 0 leaves the host alone. The invariant culture keeps digits free of separators.
            var server = connection.Port > 0 ? $"{connection.Host},{connection.Port.ToString(CultureInfo.InvariantCulture)}" : connection.Host;
            // Password authentication adds only User ID; no password is written. Otherwise
            // integrated security is used.
            var credentials = connection.UsesPassword
                ? $"User ID={Quote(connection.User)}"
                : "Integrated Security=True";
            return $"Data Source={Quote(server)};{credentials};Persist Security Info=False;Encrypt=True;Trust Server Certificate={(connection.TrustServerCertificate ? "True" : "False")}";
        }
        if (connection.Platform == DatabasePlatform.Oracle)
        {
            // Port 0 becomes 1521; e.g. host "ora", port 0, no service gives "Data
            // Source=ora:1521/FREEPDB1;User Id=...".
            var port = connection.Port == 0 ? 1521 : connection.Port;
            return "Data Source=" + Quote($"{connection.Host}:{port.ToString(CultureInfo.InvariantCulture)}/{connection.ServiceName ?? "FREEPDB1"}")
                + ";User Id=" + Quote(connection.User);
        }
        var driver = DatabaseDrivers.For(connection.Platform);
        // Any other platform gets Host/Port/Username; a zero port takes the driver default, or 0
        // if the platform has no driver.
        var port2 = connection.Port != 0 ? connection.Port : driver?.DefaultPort ?? 0;
        return $"Host={Quote(connection.Host)};Port={port2.ToString(CultureInfo.InvariantCulture)};Username={Quote(connection.User)}";
    }

    /// <summary>
    /// Reuses the saved connection a connection string points at, or creates one for it.
    /// </summary>
    public static DatabaseConnection? MatchConnection(string connectionString, IReadOnlyList<DatabaseConnection> saved, DatabasePlatform platform = DatabasePlatform.PostgreSql)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            return null;
        DbConnectionStringBuilder builder;
        // Malformed syntax makes the builder throw ArgumentException, which is treated as no
        // match.
        try { builder = new DbConnectionStringBuilder { ConnectionString = connectionString }; }
        catch (ArgumentException) { return null; }
        // Returns the value of the first listed key that is present and non-empty; the builder
        // looks keys up without regard to case.
        string? Get(params string[] keys) => keys.Select(k => builder.TryGetValue(k, out var v) ? v?.ToString() : null)
            .FirstOrDefault(v => !string.IsNullOrEmpty(v));
        static bool True(string? text) => text is not null && (text.Equals("true", StringComparison.OrdinalIgnoreCase)
            || text.Equals("yes", StringComparison.OrdinalIgnoreCase) || text.Equals("sspi", StringComparison.OrdinalIgnoreCase));

        // Without a host-like key there is no match, even for SQLite.
        var host = Get("Host", "Server", "Data Source", "Address", "Addr");
        if (host is null)
            return null;
        string? service = null;
        if (platform == DatabasePlatform.Sqlite)
        {
            // A file is the whole identity.
            var file = Path.GetFullPath(Get("Data Source", "DataSource", "Filename") ?? host);
            // Both sides are made absolute paths; they are compared exactly on Linux and ignoring
            // case elsewhere. If nothing matches, a new connection with an empty user is returned.
            return saved.FirstOrDefault(c => c.Platform == DatabasePlatform.Sqlite
                && string.Equals(Path.GetFullPath(c.Host), file, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
                ?? new DatabaseConnection { Id = DatabaseConnection.NewId(), Platform = DatabasePlatform.Sqlite, Host = file, User = "" };
        }

        // MySQL-family attributes are shared, so the connection's own platform decides among them.
        var dataSource = Get("Data Source");
        // The first rule that applies wins: a Data Source containing '/' means Oracle, then any
        // SQL Server-style key, including a plain Data Source, means SqlServer. After that, Host
        // means PostgreSql unless the caller said MySql or MariaDb. Otherwise the caller's
        // platform stands.
        if (dataSource is not null && dataSource.Contains('/', StringComparison.Ordinal))
            platform = DatabasePlatform.Oracle;
        else if (Get("Data Source", "Initial Catalog", "Integrated Security", "Trusted_Connection", "Trust Server Certificate", "TrustServerCertificate") is not null)
            platform = DatabasePlatform.SqlServer;
        else if (Get("Host") is not null && platform != DatabasePlatform.MySql && platform != DatabasePlatform.MariaDb)
            platform = DatabasePlatform.PostgreSql;
        var driver = DatabaseDrivers.For(platform);
        if (driver is null)
            return null;
        // A missing or non-integer Port gives the driver default; the Oracle and SqlServer
        // branches below replace this.
        var port = int.TryParse(Get("Port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var Port) ? Port : driver.DefaultPort;

        var authentication = DatabaseAuthentication.Password;
        var trust = false;
        if (platform == DatabasePlatform.Oracle)
        {
            // The service name rides along in Data Source as host:port/service.
            var slash = host.IndexOf('/', StringComparison.Ordinal);
            // "ora:1522/svc" splits into service "svc", host "ora" and port 1522; "ora/svc" gets
            // the driver default port. A colon at index 0 is not treated as a separator.
            service = slash >= 0 ? host[(slash + 1)..] : null;
            host = slash >= 0 ? host[..slash] : host;
            var colon = host.LastIndexOf(':');
            port = colon > 0 && int.TryParse(host[(colon + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var Port2) ? Port2 : driver.DefaultPort;
            host = colon > 0 ? host[..colon] : host;
        }
        else if (platform == DatabasePlatform.SqlServer)
        {
            // "tcp:db,1444" becomes host "db", port 1444; without a comma the port is 0, which the
            // match below treats as the driver default.
            host = host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
            var Comma = host.LastIndexOf(',');
            port = Comma > 0 && int.TryParse(host[(Comma + 1)..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var Port3) ? Port3 : 0;
            host = Comma > 0 ? host[..Comma] : host;
            // Either key reading true, yes or sspi selects Windows authentication.
            if (True(Get("Integrated Security", "Trusted_Connection")))
                authentication = DatabaseAuthentication.Windows;
            trust = True(Get("Trust Server Certificate", "TrustServerCertificate"));
        }
        // Windows authentication uses the current process's domain and user name; otherwise the
        // first user key is used, falling back to the driver's default user.
        var user = authentication == DatabaseAuthentication.Windows
            ? $@"{Environment.UserDomainName}\{Environment.UserName}"
            : Get("Username", "User ID", "User Id", "UserName", "User", "UID") ?? driver.DefaultUser;

        // Treats 0 as the driver default, as EffectivePort does for saved entries, so "db" and
        // "db,<default port>" find the same connection.
        int Port4(int p) => p != 0 ? p : driver.DefaultPort;
        // A match needs the same platform, the host ignoring case, the effective port and the
        // authentication. The user must match only for non-Windows connections, and the service
        // only when one was parsed.
        var existing = saved.FirstOrDefault(c => c.Platform == platform
            && string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase)
            && EffectivePort(c) == Port4(port) && c.Authentication == authentication
            && (authentication == DatabaseAuthentication.Windows || c.User == user)
            && (service is null || string.Equals(c.ServiceName, service, StringComparison.OrdinalIgnoreCase)));
        // A new connection is returned without being added to the saved list, and its Port stays
        // as parsed, which may be 0.
        return existing ?? new DatabaseConnection
        {
            Id = DatabaseConnection.NewId(),
            Platform = platform,
            Host = host,
            Port = port,
            User = user,
            Authentication = authentication,
            TrustServerCertificate = trust,
            ServiceName = service,
        };
    }

    /// <summary>ADO.NET quoting: values holding a delimiter or equals sign are wrapped.</summary>
    internal static string Quote(string value)
        => value.IndexOfAny(new[] { ';', '=', '"', '\'', ' ' }) < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>Whether a connection string flag reads true, yes or sspi.</summary>
    internal static bool True(string? text)
        => text is not null && (text.Equals("true", StringComparison.OrdinalIgnoreCase)
            || text.Equals("yes", StringComparison.OrdinalIgnoreCase) || text.Equals("sspi", StringComparison.OrdinalIgnoreCase));

    /// <summary>The port a connection means by itself: its own, else its driver's default.</summary>
    internal static int EffectivePort(DatabaseConnection c)
        => c.Port != 0 ? c.Port : DatabaseDrivers.For(c.Platform)?.DefaultPort ?? 0;
}
