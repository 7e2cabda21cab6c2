namespace TordaTia.Sdk;

/// <summary>The extension point. Lean on purpose — v1 exposes commands, tool windows, languages, and a workspace view.
/// Additive methods may be appended, never removed or changed (SDK CONTRACTS.md).</summary>
public interface IPlugin
{
    void Activate(IPluginContext context);

    /// <summary>
    /// A default no-op, so plugins with nothing to release need not implement it.
    /// </summary>
    void Deactivate() { }
}
