/*
 * Stands in for the shell's plug-in context in tests. It activates JavaPlugin against itself and
 * forwards most services to a RecordingPluginContext, but implements the device and UI framework
 * registries itself, adding their registrations to the same Registered list so Recording.All finds
 * them. The constructor makes a temporary root with a "work" folder as the recording's root path
 * before activating; Dispose deactivates, then deletes the whole root. TestDocument and
 * NoDocuments are minimal editor doubles for completion requests and document lookups.
 */
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Java.Tests;

/// <summary>
/// Test helper: the Java plug-in activated as the shell activates it, on a recording context that also keeps its
/// devices and designers, with a data folder of its own under a temporary folder.
/// </summary>
public sealed class JavaTestContext : IPluginContext, IDeviceRegistry, IUiFrameworkRegistry, IDisposable
{
    /// <summary>
    /// Recording and its root folder must exist before Activate, since the context properties the
    /// plug-in reads forward to Recording.
    /// </summary>
    public JavaTestContext()
    {
        Root = Directory.CreateTempSubdirectory("java").FullName;
        Recording = new RecordingPluginContext("tordatia.java", Path.Combine(Root, "work"));
        Directory.CreateDirectory(Recording.RootPath);
        Plugin.Activate(this);
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so Plugin exists when Activate is
    /// called.
    /// </summary>
    public JavaPlugin Plugin { get; } = new();
    public string Root { get; }
    public string Work => Recording.RootPath;
    public RecordingPluginContext Recording { get; }

    /// <summary>The registered object of type T whose Id is <paramref name="id"/>.</summary>
    public T Get<T>(string id) where T : class =>
        Recording.All<T>().Distinct().Single(p => (string)p.GetType().GetProperty("Id")!.GetValue(p)! == id);

    public void Dispose()
    {
        // Deactivation comes before deletion, while the plug-in's folders still exist.
        Plugin.Deactivate();
        Directory.Delete(Root, recursive: true);
    }

    public PluginManifest Manifest => Recording.Manifest;
    public string PluginDirectory => Recording.PluginDirectory;
    /// <summary>
    /// Not created here; Directory.CreateDirectory on a subfolder also creates it.
    /// </summary>
    public string DataDirectory => Path.Combine(Root, "data");
    public IShell Shell => Recording.Shell;
    public IPluginSettings Settings => Recording;
    public ICommandRegistry Commands => Recording.Commands;
    public ILanguageRegistry Languages => Recording.Languages;
    public IToolWindowRegistry ToolWindows => Recording.ToolWindows;
    public IBuildProviderRegistry BuildProviders => Recording.BuildProviders;
    public IDebugProviderRegistry DebugProviders => Recording.DebugProviders;
    public ITestProviderRegistry TestProviders => Recording.TestProviders;
    public ILanguageServerRegistry LanguageServers => Recording.LanguageServers;
    public ICompletionProviderRegistry CompletionProviders => Recording.CompletionProviders;
    public IProjectSystemRegistry ProjectSystems => Recording.ProjectSystems;
    public IProjectTemplateRegistry ProjectTemplates => Recording.ProjectTemplates;
    public IOutputService Output => Recording.Output;
    public IWorkspace Workspace => Recording;
    public IDocumentService Documents { get; } = new NoDocuments();
    public IDeviceRegistry Devices => this;
    public IUiFrameworkRegistry UiFrameworks => this;

    /// <summary>
    /// Device providers join the recording's Registered list, where All&lt;IDeviceProvider&gt; and
    /// Providers find them.
    /// </summary>
    public void Register(IDeviceProvider provider) => Recording.Registered.Add(provider);
    public IReadOnlyList<IDeviceProvider> Providers => [.. Recording.All<IDeviceProvider>()];
    /// <summary>
    /// Target is stored, but TargetChanged discards handlers, so setting it raises no event.
    /// </summary>
    public DeviceTarget? Target { get; set; }
    public event EventHandler? TargetChanged { add { } remove { } }
    public void Register(IUiFramework framework) => Recording.Registered.Add(framework);
    public IReadOnlyList<IUiFramework> Frameworks => [.. Recording.All<IUiFramework>()];
}

/// <summary>Test helper: an open document, for completion requests.</summary>
public sealed class TestDocument(string path, string text) : IDocument
{
    public string FilePath => path;
    public string Title => Path.GetFileName(path);
    /// <summary>
    /// Every document reports the XML language, whatever its path.
    /// </summary>
    public LanguageDefinition Language => new("xml", "XML", [".xml"]);
    public bool IsDirty => false;
    public string Text => text;
}

/// <summary>Test helper: the editor with no document open.</summary>
public sealed class NoDocuments : IDocumentService
{
    public IDocument? ActiveDocument => null;
    public IReadOnlyList<IDocument> Documents => [];
    public event EventHandler? ActiveDocumentChanged { add { } remove { } }
    /// <summary>
    /// Opening a document throws, and SaveAllAsync reports success because there is nothing to
    /// save.
    /// </summary>
    public Task<IDocument> OpenAsync(string path, int? line = null) => throw new NotSupportedException();
    public Task<bool> SaveAllAsync() => Task.FromResult(true);
}
