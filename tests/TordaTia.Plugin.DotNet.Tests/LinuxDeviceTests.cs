using System.Reflection;
using System.Runtime.InteropServices;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.DotNet.Tests;

/// <summary>
/// A program published for a Linux device and run there through the device's provider (the Linux plug-in's runs it over ssh on
/// a VM): here a provider that keeps what it's asked to run stands for the device.
/// </summary>
public sealed class LinuxDeviceTests(SampleSolution sample) : IClassFixture<SampleSolution>
{
    [Fact]
    public async Task ProgramIsPublishedForTheDeviceAndRunOrDebuggedThere()
    {
        var cancel = TestContext.Current.CancellationToken;
        var data = Directory.CreateTempSubdirectory("tordatia-data").FullName;
        try
        {
            // netcoredbg as a run caches it, so nothing is downloaded.
            var cached = Path.Combine(data, "netcoredbg", NetCoreDbg.Version, "linux-x64", "netcoredbg");
            Directory.CreateDirectory(cached);
            File.WriteAllText(Path.Combine(cached, "netcoredbg"), "#!/bin/sh\n");
            var device = new Device();
            var context = DispatchProxy.Create<IPluginContext, DeviceContext>();
            ((DeviceContext)(object)context).Set(sample.Context, new Devices(device), data);
            var linux = new LinuxDotNetProvider(context, new DotNetBuildProvider(), new NetCoreDbg(context));
            var build = new BuildContext(sample.Root, Path.Combine(sample.Root, "App", "Program.cs"))
            {
                StartupProject = sample.App,
                Run = new RunSettings { Arguments = "x", Environment = new Dictionary<string, string> { ["GREETING"] = "hi" } },
            };
            Assert.Equal(140, linux.GetAffinity(build));
            var output = new RecordingPane();

            Assert.True(await linux.RunAsync(build, output, cancel) == 0, output.Text);
            var run = Assert.Single(device.Requests);
            Assert.False(run.Debug);
            Assert.Equal("run.sh", run.Settings["executable"]);
            Assert.True(File.Exists(Path.Combine(run.ProgramPath, "app", "App")));
            Assert.EndsWith("export GREETING='hi'\ncd app\nexec ./'App' 'x'\n", File.ReadAllText(Path.Combine(run.ProgramPath, "run.sh")));

            var launch = (await linux.PrepareAsync(build, output, cancel))!;
            var debug = device.Requests[1];
            Assert.True(debug.Debug);
            Assert.Equal("4711", debug.Settings["debugPort"]);
            Assert.True(File.Exists(Path.Combine(debug.ProgramPath, "netcoredbg", "netcoredbg")));
            Assert.Contains("exec ./netcoredbg/netcoredbg --server=4711 --interpreter=vscode", File.ReadAllText(Path.Combine(debug.ProgramPath, "run.sh")));
            Assert.Equal(("127.0.0.1", 4711), (launch.Adapter.Host, launch.Adapter.Port));
            Assert.Equal("/home/dev/runs/App/app/App", (string?)launch.Arguments["program"]);
            Assert.Equal("x", (string?)launch.Arguments["args"]![0]);
            Assert.Equal("hi", (string?)launch.Arguments["env"]!["GREETING"]);
        }
        finally
        {
            Directory.Delete(data, true);
        }
    }

    /// <summary>The plug-in's context with a chosen Linux device and a data folder of the test's own.</summary>
    public class DeviceContext : DispatchProxy
    {
        private IPluginContext _inner = null!;
        private IDeviceRegistry _devices = null!;
        private string _data = null!;

        internal void Set(IPluginContext inner, IDeviceRegistry devices, string data) => (_inner, _devices, _data) = (inner, devices, data);

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "get_Devices" => _devices,
            "get_DataDirectory" => _data,
            _ => method.Invoke(_inner, args),
        };
    }

    private sealed class Devices(Device device) : IDeviceRegistry
    {
        public void Register(IDeviceProvider provider) { }
        public IReadOnlyList<IDeviceProvider> Providers => [device];
        public DeviceTarget? Target { get; } = new(device, new DeviceInfo("vm", "Debian VM", DeviceKind.Emulator, "linux") { Architecture = Architecture.X64, State = DeviceState.Ready });
        public event EventHandler? TargetChanged { add { } remove { } }
    }

    private sealed class Device : IDeviceProvider
    {
        public List<DeviceRunRequest> Requests { get; } = [];
        public string Id => "vm";
        public string Name => "Virtual machines";
        public event EventHandler DevicesChanged { add { } remove { } }
        public Task<IReadOnlyList<DeviceInfo>> FindDevicesAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<DeviceInfo>>([]);

        public Task<DeviceRun> RunAsync(DeviceInfo device, DeviceRunRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(new DeviceRun
            {
                Completion = Task.CompletedTask,
                StopAsync = () => Task.CompletedTask,
                DebugPort = request.Debug ? int.Parse(request.Settings["debugPort"]) : null,
                Location = "/home/dev/runs/App",
            });
        }
    }
}
