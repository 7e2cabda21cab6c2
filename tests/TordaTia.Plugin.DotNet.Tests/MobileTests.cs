using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.DotNet.Tests;

public sealed class MobileTests
{
    [Fact]
    public async Task IosAppIsSkippedOffAMacAndNotRun()
    {
        Assert.SkipWhen(OperatingSystem.IsMacOS(), "On a Mac the app is built with Xcode.");
        var root = Directory.CreateTempSubdirectory("tordatia-ios").FullName;
        try
        {
            var project = Path.Combine(root, "Phone.csproj");
            File.WriteAllText(project, "<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><TargetFramework>net10.0-ios</TargetFramework><OutputType>Exe</OutputType></PropertyGroup></Project>");
            var context = new RecordingPluginContext("tordatia.dotnet", root);
            new DotNetPlugin().Activate(context);
            var ios = context.All<IBuildProvider>().First(p => p.Id == "dotnet-ios");
            var build = new BuildContext(root, project);
            Assert.Equal(125, ios.GetAffinity(build));
            var output = new RecordingPane();
            Assert.Equal(0, await ios.BuildAsync(build, output, TestContext.Current.CancellationToken));
            Assert.Equal(1, await ios.RunAsync(build, output, TestContext.Current.CancellationToken));
            Assert.Null(await ((IDebugProvider)ios).PrepareAsync(build, output, TestContext.Current.CancellationToken));
            Assert.Equal([DotNetIosProvider.NeedsMac("Phone"), DotNetIosProvider.NeedsMac("Phone", run: true), DotNetIosProvider.NeedsMac("Phone", run: true)], output.Text.Split('\n'));
            // The iOS publish command finds the app, though it offers itself only on a Mac.
            Assert.Equal([project], new DotNetIosSigning(context).Apps());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
