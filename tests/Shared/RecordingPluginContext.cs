/*
 * Implements the plug-in context, its settings and its workspace on one object, so Settings and
 * Workspace both return this instance. Each host service is a DispatchProxy whose calls all land
 * in Recorder.Invoke. There, a Register call appends its first argument to Registered. An entry in
 * Answers keyed "Interface.Member" can then supply the result; otherwise the call yields completed
 * tasks, default values or a fresh RecordingPane. RegisterPage fills Values from the option pages,
 * and the Get methods read back from Values.
 */
using System.Reflection;
using TordaTia.Sdk;

namespace TordaTia.Tests;

/// <summary>
/// Test helper: the context a plug-in is activated with, keeping everything it registers. Settings answer with
/// the option pages' defaults unless a test sets a value; every other host service does nothing.
/// </summary>
public sealed class RecordingPluginContext : IPluginContext, IPluginSettings, IWorkspace
{
    public RecordingPluginContext(string id, string? root = null)
    {
        Manifest = new PluginManifest { Id = id, Name = id, Assembly = id + ".dll" };
        // Without a root, RootPath holds null even though the property is declared non-null.
        RootPath = root!;
        PluginDirectory = AppContext.BaseDirectory;
        // The folder sits under the user's application-data folder, with one subfolder per plug-in
        // id.
        DataDirectory = Path.Combine(
            [Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TordaTia", "Studio", "plugin-data", id]);
        // Each service is its own proxy, but all of them share this context as owner, so they
        // record into one list.
        Shell = Record<IShell>();
        Commands = Record<ICommandRegistry>();
        Languages = Record<ILanguageRegistry>();
        ToolWindows = Record<IToolWindowRegistry>();
        BuildProviders = Record<IBuildProviderRegistry>();
        DebugProviders = Record<IDebugProviderRegistry>();
        TestProviders = Record<ITestProviderRegistry>();
        LanguageServers = Record<ILanguageServerRegistry>();
        CompletionProviders = Record<ICompletionProviderRegistry>();
        ProjectSystems = Record<IProjectSystemRegistry>();
        ProjectTemplates = Record<IProjectTemplateRegistry>();
        Output = Record<IOutputService>();
        Documents = Record<IDocumentService>();
        Devices = Record<IDeviceRegistry>();
        UiFrameworks = Record<IUiFrameworkRegistry>();
        Agents = Record<IAgentRegistry>();
    }

    /// <summary>Everything passed to a Register method, in order.</summary>
    public List<object> Registered { get; } = [];

    /// <summary>
    /// The values are boxed, and each Get method unboxes to an exact type. A number must therefore
    /// be stored as a double: a boxed int such as 3 makes GetNumber throw InvalidCastException.
    /// </summary>
    public Dictionary<string, object> Values { get; } = [];

    /// <summary>What a host service answers instead of nothing, by interface and member name, for instance
    /// <c>"IShell.MainWindow"</c> or <c>"IDocumentService.NewAsync"</c>; a Register call is still recorded.</summary>
    public Dictionary<string, Func<object?[]?, object?>> Answers { get; } = [];

    /// <summary>
    /// Filters Registered by type and keeps the registration order.
    /// </summary>
    public IEnumerable<T> All<T>() => Registered.OfType<T>();

    public PluginManifest Manifest { get; }
    public string PluginDirectory { get; }
    /// <summary>The host's folder for the plug-in, as a real host gives it, unless a test sets another.</summary>
    public string DataDirectory { get; set; }
    public IShell Shell { get; }
    public IPluginSettings Settings => this;
    public ICommandRegistry Commands { get; }
    public ILanguageRegistry Languages { get; }
    public IToolWindowRegistry ToolWindows { get; }
    public IBuildProviderRegistry BuildProviders { get; }
    public IDebugProviderRegistry DebugProviders { get; }
    public ITestProviderRegistry TestProviders { get; }
    public ILanguageServerRegistry LanguageServers { get; }
    public ICompletionProviderRegistry CompletionProviders { get; }
    public IProjectSystemRegistry ProjectSystems { get; }
    public IProjectTemplateRegistry ProjectTemplates { get; }
    public IOutputService Output { get; }
    public IWorkspace Workspace => this;
    public IDocumentService Documents { get; }
    public IDeviceRegistry Devices { get; }
    public IUiFrameworkRegistry UiFrameworks { get; }
    public IAgentRegistry Agents { get; }

    /// <summary>
    /// TryAdd means a value a test stores before the page is registered keeps its place. It also
    /// means that when two pages share a key, the first page's default wins.
    /// </summary>
    public void RegisterPage(OptionsPage page)
    {
        Registered.Add(page);
        foreach (var option in page.Options)
            Values.TryAdd(option.Key, option.DefaultValue);
    }

    /// <summary>
    /// A missing key gives false here, 0 from GetNumber and an empty string, not null, from
    /// GetString.
    /// </summary>
    public bool GetBool(string key) => Values.TryGetValue(key, out var value) && (bool)value;
    public double GetNumber(string key) => Values.TryGetValue(key, out var value) ? (double)value : 0;
    public string? GetString(string key) => Values.TryGetValue(key, out var value) ? (string)value : "";
    /// <summary>
    /// Handlers added to Changed are dropped, so it is never raised.
    /// </summary>
    public event EventHandler<string>? Changed { add { } remove { } }
    /// <summary>
    /// Always null, whatever the key.
    /// </summary>
    public string? GetWorkspaceValue(string key) => null;

    public string RootPath { get; set; }
    public event EventHandler? RootChanged { add { } remove { } }
    public event EventHandler? FilesChanged { add { } remove { } }
    public void NotifyFilesChanged() { }

    /// <summary>
    /// DispatchProxy.Create builds a type that derives from Recorder and implements T. Owner must
    /// be set before the proxy is handed out, because Invoke reads it on every call.
    /// </summary>
    T Record<T>() where T : class
    {
        var proxy = DispatchProxy.Create<T, Recorder>();
        ((Recorder)(object)proxy).Owner = this;
        return proxy;
    }

    /// <summary>Keeps what Register is given; any call <see cref="Answers"/> doesn't name does nothing and gives the default.</summary>
    public class Recorder : DispatchProxy
    {
        internal RecordingPluginContext Owner = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            // The match is on the method name alone, so a Register method on any service interface
            // is recorded, always by its first argument.
            if (method!.Name == "Register")
                Owner.Registered.Add(args![0]!);
            // A property getter arrives as get_Name, so the prefix is stripped to give keys such
            // as IShell.MainWindow. DeclaringType names the interface that declares the member, so
            // a member inherited from a base interface is keyed by that base interface's name.
            var member = method.Name.StartsWith("get_", StringComparison.Ordinal) ? method.Name[4..] : method.Name;
            if (Owner.Answers.TryGetValue(method.DeclaringType!.Name + "." + member, out var answer))
                return answer(args);
            var type = method.ReturnType;
            // Each call yields a new pane, so lines written through panes obtained in two separate
            // calls are kept apart.
            if (type == typeof(IOutputPane)) return new RecordingPane();
            if (type == typeof(Task)) return Task.CompletedTask;
            // For Task<T>, Task.FromResult is called through reflection with T's default. For
            // example, Task<bool> completes with false and Task<string> completes with null.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var result = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result)
                    .Invoke(null, [result.IsValueType ? Activator.CreateInstance(result) : null]);
            }
            // A value type gets its default instance, such as 0 or false; void and reference types
            // get null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}

/// <summary>Test helper: an output pane that keeps its lines.</summary>
public sealed class RecordingPane : IOutputPane
{
    /// <summary>
    /// Access to the list is locked because a plug-in may write from other threads while a test
    /// reads Text.
    /// </summary>
    readonly List<string> _lines = [];

    public string Name => "test";
    /// <summary>
    /// Each Write or WriteLine call is one entry, and entries are joined with a newline. So
    /// Write("a") followed by Write("b") reads back as "a\nb", and WriteLine adds no newline of its
    /// own.
    /// </summary>
    public string Text { get { lock (_lines) return string.Join("\n", _lines); } }
    public void Write(string text) { lock (_lines) _lines.Add(text); }
    public void WriteLine(string text = "") => Write(text);
    public void Clear() { lock (_lines) _lines.Clear(); }
    public void Activate() { }
}
