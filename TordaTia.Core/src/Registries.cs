using System.Collections.Generic;
using System.Linq;
using TordaTia.Sdk;

namespace TordaTia.Core;

/// <summary>
/// Holds the build providers plugins have registered, in the order they were registered.
/// </summary>
public sealed class BuildProviderRegistry : IBuildProviderRegistry
{
    private readonly List<IBuildProvider> _providers = [];

    public IReadOnlyList<IBuildProvider> Providers => _providers;

    public void Register(IBuildProvider provider) => _providers.Add(provider);

    public void Unregister(IBuildProvider provider) => _providers.Remove(provider);

    /// <summary>The provider with the highest affinity for the request, or null when none fits (all say 0).
    /// On a tie the one registered first wins.</summary>
    public IBuildProvider? FindBest(BuildContext context) => Best(_providers, p => p.GetAffinity(context));

    internal static T? Best<T>(IEnumerable<T> candidates, Func<T, int> affinity) where T : class
    {
        T? best = null;
        var highest = 0;
        foreach (var candidate in candidates)
        {
            var value = affinity(candidate);
            if (value > highest)
            {
                best = candidate;
                highest = value;
            }
        }
        return best;
    }
}

/// <summary>
/// Holds the debug providers plugins have registered, in the order they were registered.
/// </summary>
public sealed class DebugProviderRegistry : IDebugProviderRegistry
{
    private readonly List<IDebugProvider> _providers = [];

    public IReadOnlyList<IDebugProvider> Providers => _providers;

    public void Register(IDebugProvider provider) => _providers.Add(provider);

    public void Unregister(IDebugProvider provider) => _providers.Remove(provider);

    /// <summary>The provider with the highest affinity for the request, or null when none fits.</summary>
    public IDebugProvider? FindBest(BuildContext context) => BuildProviderRegistry.Best(_providers, p => p.GetAffinity(context));
}

/// <summary>
/// Holds the test providers plugins have registered, in the order they were registered.
/// </summary>
public sealed class TestProviderRegistry : ITestProviderRegistry
{
    private readonly List<ITestProvider> _providers = [];

    public IReadOnlyList<ITestProvider> Providers => _providers;

    public void Register(ITestProvider provider) => _providers.Add(provider);

    public void Unregister(ITestProvider provider) => _providers.Remove(provider);
}

/// <summary>
/// Holds the completion providers plugins have registered, and finds those of a language.
/// </summary>
public sealed class CompletionProviderRegistry : ICompletionProviderRegistry
{
    private readonly List<ICompletionProvider> _providers = [];

    public void Register(ICompletionProvider provider) => _providers.Add(provider);

    public void Unregister(ICompletionProvider provider) => _providers.Remove(provider);

    /// <summary>The providers for a language id (compared ignoring case); none for a document without a language.</summary>
    public IReadOnlyList<ICompletionProvider> For(string? languageId) => languageId is null
        ? []
        : _providers.Where(p => p.LanguageIds.Contains(languageId, StringComparer.OrdinalIgnoreCase)).ToList();
}

/// <summary>
/// Holds the UI frameworks plugins have registered, and finds the one that designs a file.
/// </summary>
public sealed class UiFrameworkRegistry : IUiFrameworkRegistry
{
    private readonly List<IUiFramework> _frameworks = [];

    public IReadOnlyList<IUiFramework> Frameworks => _frameworks;

    public void Register(IUiFramework framework) => _frameworks.Add(framework);

    public void Unregister(IUiFramework framework) => _frameworks.Remove(framework);

    /// <summary>The first framework, in the order they were registered, that has a design for the file
    /// (the file itself or its design file), with that design file; null when none has.</summary>
    public (IUiFramework Framework, string DesignFile)? Find(string path)
    {
        foreach (var framework in _frameworks)
            if (framework.FindDesignFile(path) is { } designFile)
                return (framework, designFile);
        return null;
    }
}

/// <summary>
/// Holds the device providers plugins have registered and the target programs run on. The target
/// is remembered by its <see cref="Key"/>, so it comes back once its provider offers it again.
/// </summary>
public sealed class DeviceRegistry : IDeviceRegistry
{
    private readonly List<IDeviceProvider> _providers = [];

    public IReadOnlyList<IDeviceProvider> Providers => _providers;

    /// <summary>The device programs run on, or null.</summary>
    public DeviceTarget? Target { get; private set; }

    /// <summary>The <see cref="Key"/> of the target the user chose, kept across restarts; null for none.</summary>
    public string? PreferredTarget { get; set; }

    public event EventHandler? TargetChanged;

    public event EventHandler? ProvidersChanged;

    /// <summary>What identifies a target across listings and restarts: its provider and its device id.</summary>
    public static string Key(DeviceTarget target) => target.Provider.Id + "/" + target.Device.Id;

    public void Register(IDeviceProvider provider)
    {
        _providers.Add(provider);
        ProvidersChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Unregister(IDeviceProvider provider)
    {
        if (!_providers.Remove(provider)) return;
        // A target whose provider is gone can't be run on.
        if (Target?.Provider == provider)
        {
            Target = null;
            TargetChanged?.Invoke(this, EventArgs.Empty);
        }
        ProvidersChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Makes a device the target; <paramref name="remember"/> also makes it the preferred one.</summary>
    public void SetTarget(DeviceTarget? target, bool remember = true)
    {
        if (remember)
            PreferredTarget = target is null ? null : Key(target);
        Target = target;
        TargetChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A device a provider listed: it becomes the target when it is the preferred one, or refreshes
    /// the target's details when it is the current one.</summary>
    public void Offer(DeviceTarget target)
    {
        var key = Key(target);
        if (Target is { } current && Key(current) == key)
        {
            if (current != target)
            {
                Target = target;
                TargetChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        else if (Target is null && key == PreferredTarget)
            SetTarget(target, remember: false);
    }
}

/// <summary>
/// Holds the agent kinds plugins have registered, with the heading each is listed under.
/// </summary>
public sealed class AgentRegistry : IAgentRegistry
{
    private readonly List<IAgentKind> _kinds = [];
    private readonly Dictionary<IAgentKind, string?> _sources = [];

    public IReadOnlyList<IAgentKind> Kinds => _kinds;

    public event EventHandler? KindsChanged;

    public void Register(IAgentKind kind) => Register(kind, null);

    /// <summary>Registers a kind listed under <paramref name="source"/> (the plugin's name).</summary>
    public void Register(IAgentKind kind, string? source)
    {
        _kinds.Add(kind);
        _sources[kind] = source;
        KindsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Unregister(IAgentKind kind)
    {
        _sources.Remove(kind);
        if (_kinds.Remove(kind))
            KindsChanged?.Invoke(this, EventArgs.Empty);
    }

    public string? Source(IAgentKind kind) => _sources.GetValueOrDefault(kind);
}
