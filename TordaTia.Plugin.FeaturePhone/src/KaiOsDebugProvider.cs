/*
 * Prepares a debug session for a KaiOS app by finding the app in the build context, taking the
 * KaiOS target chosen in the device registry, checking the app against that device, building it
 * and running it on the simulator in debug mode. The run has to report both a debug port and a
 * location, which the adapter uses to attach over the Gecko protocol on localhost. The IDE then
 * attaches to the adapter through a local socket. A failed check returns null, usually after
 * writing the reason to the output pane.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>Debugs the app on a KaiOS simulator: the app runs there in debug mode and the debug
/// adapter attaches to its Gecko debugger.</summary>
internal sealed class KaiOsDebugProvider : IDebugProvider
{
    private readonly IDeviceRegistry devices;

    public KaiOsDebugProvider(IDeviceRegistry devices) => this.devices = devices;

    public string Id => "featurephone.kaios";
    public string DisplayName => "KaiOS app";

    /// <summary>
    /// Delegates to a new build provider, so this debugger claims exactly the projects that
    /// provider claims.
    /// </summary>
    public int GetAffinity(BuildContext context) => new KaiOsBuildProvider().GetAffinity(context);

    public async Task<DebugLaunch> PrepareAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var app = KaiOsBuildProvider.Find(context);
        if (app == null)
        {
            output.WriteLine("No KaiOS app (manifest.webapp, or a manifest.webmanifest with b2g_features) was found.");
            return null;
        }
        var target = devices.TargetFor("kaios");
        if (target == null)
        {
            output.WriteLine("Debugging a KaiOS app runs it on a KaiOS simulator: choose one with Targets › Set as Target. "
                + "Run (Ctrl+F5) previews it in the browser instead, whose own developer tools debug it there.");
            return null;
        }
        var provider = target.Provider;
        var device = target.Device;
        // A null result means the app suits the device; anything else is the message to show.
        var mismatch = KaiOsBuildProvider.Mismatch(app, device);
        if (mismatch != null)
        {
            output.WriteLine(mismatch);
            return null;
        }
        // A nonzero result from the build stops the launch before anything runs on the device.
        if (KaiOsBuildProvider.Build(app, output) != 0) return null;

        output.WriteLine($"Running {app.Name} on {device.Name} to debug it…");
        DeviceRun run;
        try
        {
            run = await provider.RunAsync(device, new DeviceRunRequest(app.Package)
            {
                Debug = true,
                Settings = new Dictionary<string, string> { ["id"] = app.Id },
                Output = output,
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException or SocketException or UnauthorizedAccessException)
        {
            output.WriteLine($"{app.Name} couldn't run on {device.Name}: {ex.Message}");
            return null;
        }
        // Both values are needed to attach, so the run is stopped rather than left running with no
        // debugger.
        if (run.DebugPort is not { } port || run.Location is not string manifest)
        {
            output.WriteLine($"{device.Name} didn't say how to debug the app.");
            await run.StopAsync();
            return null;
        }
        // Which protocol variant the attach uses depends on whether the device is KaiOS 2.
        var legacy = KaiOsDeviceProvider.IsKaiOs2(device);
        var adapter = new KaiOsDebugAdapter(token => GeckoDebuggee.AttachAsync("127.0.0.1", port, legacy, manifest, token),
            app.Folder, app.Name);
        // When the app stops running on the simulator, end the debug session too.
        _ = run.Completion.ContinueWith(_ => adapter.TerminateAsync(), TaskScheduler.Default);
        return new DebugLaunch(DebugAdapter.Socket("127.0.0.1", adapter.Port), "kaios", new System.Text.Json.Nodes.JsonObject { ["name"] = app.Name })
        {
            Request = "attach",
            Name = app.Name,
            Ended = async () =>
            {
                // The finally block stops the run even when disposing the adapter throws.
                try
                {
                    await adapter.DisposeAsync();
                }
                finally
                {
                    await run.StopAsync();
                }
            },
        };
    }
}
