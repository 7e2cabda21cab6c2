using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TordaTia.Studio.Views;

namespace TordaTia.Core;

/// <summary>
/// The IDE's settings, kept as one JSON file in the product's data folder
/// (<see cref="Product.DataDirectory"/>, which TORDATIA_DATA_DIR moves).
/// </summary>
public sealed class SettingsStore
{
    /// <summary>How many folders and files the recent lists keep.</summary>
    public const int MaxRecent = 10;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly object _gate = new();

    public SettingsStore()
        : this(Product.Current.DataDirectory)
    {
    }

    public SettingsStore(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    /// <summary>The product's data folder: settings, logs, templates and plugin data.</summary>
    public string DataDirectory { get; }

    public string FilePath => Path.Combine(DataDirectory, "settings.json");

    /// <summary>Where the user's own (third-party) plugins are installed.</summary>
    public string UserPluginsDirectory => Path.Combine(DataDirectory, "plugins");

    public IdeSettings Current { get; private set; } = new();

    /// <summary>Reads the settings file; a missing or unreadable file leaves the defaults.</summary>
    public void Load()
    {
        lock (_gate)
        {
            try
            {
                Current = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<IdeSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new IdeSettings()
                    : new IdeSettings();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Current = new IdeSettings();
            }
        }
    }

    /// <summary>Writes the settings file, through a temporary file so a failed write leaves the old one.</summary>
    public void Save()
    {
        lock (_gate)
        {
            Directory.CreateDirectory(DataDirectory);
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(Current, JsonOptions));
            File.Move(temporary, FilePath, overwrite: true);
        }
    }

    /// <summary>Puts a folder at the top of the recent folders.</summary>
    public void AddRecentWorkspace(string path) => AddRecent(Current.RecentWorkspaces, path);

    /// <summary>Puts a file at the top of the recent files.</summary>
    public void AddRecentFile(string path) => AddRecent(Current.RecentFiles, path);

    private static void AddRecent(List<string> list, string path)
    {
        list.RemoveAll(p => string.Equals(p, path, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        if (list.Count > MaxRecent)
            list.RemoveRange(MaxRecent, list.Count - MaxRecent);
    }
}

/// <summary>Everything the settings file holds.</summary>
public sealed class IdeSettings
{
    /// <summary>"System", "Light" or "Dark".</summary>
    public string Theme { get; set; } = "System";
    public bool ReopenLastWorkspace { get; set; }
    public bool RestoreDocuments { get; set; }
    public bool ShowNewProjectOnStartup { get; set; }
    public bool CheckForAppUpdates { get; set; } = true;
    public bool CheckForPluginUpdates { get; set; } = true;
    /// <summary>An https address or a local file listing plugins; empty for none.</summary>
    public string PluginGalleryFeed { get; set; } = "";
    public List<string> DisabledPlugins { get; set; } = [];
    public List<string> RecentWorkspaces { get; set; } = [];
    public List<string> RecentFiles { get; set; } = [];
    /// <summary>What was open when the IDE last closed.</summary>
    public WorkspaceSession? Session { get; set; }
    /// <summary>Where the tool windows were when the IDE last closed.</summary>
    public DockLayoutState? Layout { get; set; }
    public EditorSettings Editor { get; set; } = new();
    public TerminalSettings Terminal { get; set; } = new();
    public NewProjectChoices NewProject { get; set; } = new();
    /// <summary>The device programs run on (<c>DeviceRegistry.Key</c>); empty for none.</summary>
    public string? DeviceTarget { get; set; }
    public RegistrationSettings Registration { get; set; } = new();
    /// <summary>The legal terms the user accepted, if any.</summary>
    public TermsAcceptance? Terms { get; set; }
    /// <summary>Breakpoint lines by folder, then by file (the older format).</summary>
    public Dictionary<string, Dictionary<string, List<int>>> Breakpoints { get; set; } = [];
    /// <summary>Breakpoints by folder, then by file.</summary>
    public Dictionary<string, Dictionary<string, List<Breakpoint>>> BreakpointDetails { get; set; } = [];
    /// <summary>Watch expressions by folder.</summary>
    public Dictionary<string, List<string>> Watches { get; set; } = [];
    /// <summary>Plugin option values by plugin id, then by key.</summary>
    public Dictionary<string, Dictionary<string, JsonElement>> PluginValues { get; set; } = [];
    /// <summary>Plugin workspace values by folder, then by plugin id, then by key.</summary>
    public Dictionary<string, Dictionary<string, Dictionary<string, string>>> WorkspaceValues { get; set; } = [];
    /// <summary>Build target choices by folder, then by name (configuration, startup project, framework…).</summary>
    public Dictionary<string, Dictionary<string, string>> BuildTargets { get; set; } = [];
}

/// <summary>The Text Editor options page.</summary>
public sealed class EditorSettings
{
    public double FontSize { get; set; } = 14;
    public int TabSize { get; set; } = 4;
    public bool WordWrap { get; set; }
    public bool ShowWhitespace { get; set; }
    public bool HighlightCurrentLine { get; set; }
    public bool HighlightMatchingBrackets { get; set; }
    public bool CompleteTags { get; set; } = true;
    public bool AutoClosePairs { get; set; } = true;
    /// <summary>Languages (names or extensions, comma-separated) where pairs aren't closed.</summary>
    public string AutoClosePairsExcept { get; set; } = "";
    public bool SemanticHighlighting { get; set; }
    public bool InlayHints { get; set; }
    public bool InheritanceMarkers { get; set; }
    public bool CodeFolding { get; set; }
    public bool ShowBreadcrumbs { get; set; }
}

/// <summary>The Terminal options page.</summary>
public sealed class TerminalSettings
{
    /// <summary>The shell new terminals run; empty for the first one found.</summary>
    public string Shell { get; set; } = "";
    public double FontSize { get; set; } = 13;
    public int Scrollback { get; set; } = 5000;
}

/// <summary>The folder and documents open when the IDE closed.</summary>
public sealed class WorkspaceSession
{
    public string? WorkspacePath { get; set; }
    public List<string> Documents { get; set; } = [];
    public string? ActiveDocument { get; set; }
    public List<FloatingWindowState> FloatingDocuments { get; set; } = [];
}

/// <summary>The dock's layout: each tool window's place, the splitters and the floating tool windows.</summary>
public sealed class DockLayoutState
{
    public Dictionary<string, ToolWindowState> ToolWindows { get; set; } = [];
    public Dictionary<string, double> Proportions { get; set; } = [];
    public List<FloatingWindowState> FloatingWindows { get; set; } = [];
}

public sealed class ToolWindowState
{
    public string Location { get; set; } = "";
    public int Index { get; set; }
    public bool Hidden { get; set; }
    public bool Pinned { get; set; }
    public double? PinnedSize { get; set; }
}

/// <summary>A floating window: its bounds in screen pixels and what it holds (tool window ids or file paths).</summary>
public sealed class FloatingWindowState
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public List<string> Items { get; set; } = [];
    public string? Active { get; set; }
}

/// <summary>Which version of the legal terms was accepted, and when.</summary>
public sealed class TermsAcceptance
{
    public string Version { get; set; } = "";
    public DateTimeOffset Accepted { get; set; }
}

/// <summary>This computer's registration: the cache of what the registration service answered.</summary>
public sealed class RegistrationSettings
{
    public string? Email { get; set; }
    /// <summary>The signed subscription status last received.</summary>
    public string? Status { get; set; }
    /// <summary>Kept here only where the OS keychain isn't available.</summary>
    public string? DeviceToken { get; set; }
    public DateTimeOffset? TrialStarted { get; set; }
    public int LastReminderDay { get; set; }
    /// <summary>When the subscription was found lapsed.</summary>
    public DateTimeOffset? LapseFound { get; set; }
}

/// <summary>A breakpoint as the settings keep it.</summary>
public sealed class Breakpoint
{
    public int Line { get; set; }
    public string? Condition { get; set; }
    public string? HitCondition { get; set; }
    public string? LogMessage { get; set; }
    public bool Enabled { get; set; } = true;
}
