/*
 * An IPlugin with an empty Activate, for loading in tests.
 */
using TordaTia.Sdk;

namespace TestPlugin;

public sealed class TestPlugin : IPlugin
{
    public void Activate(IPluginContext context) { }
}
