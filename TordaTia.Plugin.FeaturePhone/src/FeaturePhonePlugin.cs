namespace TordaTia.Plugin.FeaturePhone;

/// <summary>Feature phones: KaiOS apps and Cloud Phone widgets — opened, checked, built, previewed and
/// run — and KaiOS's simulators in Docker as devices to run and debug apps on.</summary>
public sealed class FeaturePhonePlugin : IPlugin
{
    private KaiOsDeviceProvider? _simulators;

    public void Activate(IPluginContext context)
    {
        context.ProjectSystems.Register(new KaiOsProjectSystem());
        context.ProjectSystems.Register(new WidgetProjectSystem());

        context.BuildProviders.Register(new KaiOsBuildProvider(context.Devices));
        context.BuildProviders.Register(new WidgetBuildProvider());
        context.DebugProviders.Register(new KaiOsDebugProvider(context.Devices));

        // The simulators' downloads are the plugin's own data.
        Docker docker = new();
        _simulators = new KaiOsDeviceProvider(context.Shell, context.Output, docker,
            new KaiOsSimulators(docker, Path.Combine(context.DataDirectory, "simulators")));
        context.Devices.Register(_simulators);

        foreach (ProjectTemplate template in WidgetTemplates.All())
            context.ProjectTemplates.Register(template);
    }

    /// <summary>No simulator outlives the IDE.</summary>
    public void Deactivate() => _simulators?.StopAll();
}
