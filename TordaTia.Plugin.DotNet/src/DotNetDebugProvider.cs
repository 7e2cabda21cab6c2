using System.Text.Json.Nodes;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Debugs a desktop .NET program with netcoredbg: the startup project is built, and netcoredbg launches its output
/// with the launch profile's and the run settings' arguments and environment.
/// </summary>
internal sealed class DotNetDebugProvider(NetCoreDbg netCoreDbg) : IDebugProvider
{
    private readonly DotNetBuildProvider _build = new();

    public string Id => "dotnet";

    public string DisplayName => ".NET (netcoredbg)";

    /// <summary>The build provider's, so debugging picks the projects Build and Run pick.</summary>
    public int GetAffinity(BuildContext context) => _build.GetAffinity(context);

    public async Task<DebugLaunch?> PrepareAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        // The debugger is looked for first, so a missing one costs no build.
        if (await netCoreDbg.FindOrInstallAsync(output, cancellationToken) is not { } debugger)
            return null;

        var project = context.StartupProject is { } chosen && DotNetBuildProvider.IsProjectFile(chosen) && File.Exists(chosen)
            ? chosen
            : DotNetBuildProvider.FindStartupProject(context);
        if (project is null)
        {
            output.WriteLine("No runnable project found (an ASP.NET Core or worker project, or one with <OutputType>Exe</OutputType> or WinExe).");
            return null;
        }

        var name = Path.GetFileNameWithoutExtension(project);
        var directory = Path.GetDirectoryName(project)!;
        var framework = DotNetBuildProvider.Framework(context, project);
        string[] frameworkArguments = framework is not null ? ["-f", framework] : [];
        var configuration = DotNetBuildProvider.ConfigurationArguments(context);
        if (await ProcessRunner.RunAsync("dotnet", ["build", project, "-nologo", .. frameworkArguments, .. configuration], directory, output, cancellationToken) != 0)
        {
            output.WriteLine($"{name} didn't build, so it wasn't debugged.");
            return null;
        }

        // The program the build wrote, for the same framework and configuration.
        string[] properties = [.. framework is not null ? [$"-p:TargetFramework={framework}"] : Array.Empty<string>(), .. DotNetAndroidProvider.MsBuildProperties(configuration)];
        var program = (await DotNetAndroidProvider.PropertiesAsync(project, ["TargetPath"], properties, cancellationToken)).GetValueOrDefault("TargetPath");
        if (program is null || !File.Exists(program))
        {
            output.WriteLine($"The build of {name} left no program to debug ({program ?? "no TargetPath"}).");
            return null;
        }

        // The run settings win over the launch profile: their environment variables are set last, and their
        // arguments replace the profile's.
        var profile = LaunchProfile.Read(directory);
        var environment = new JsonObject();
        foreach (var (key, value) in profile.Environment.Concat(context.Run.Environment))
            environment[key] = value;
        var arguments = context.Run.Arguments.Length > 0 ? context.Run.ArgumentList : RunSettings.SplitArguments(profile.Arguments ?? "");

        output.WriteLine($"Debugging {name} with netcoredbg");
        return new DebugLaunch(DebugAdapter.Process(debugger, ["--interpreter=vscode"]), "coreclr", new JsonObject
        {
            ["name"] = name,
            ["type"] = "coreclr",
            ["request"] = "launch",
            ["program"] = program,
            ["args"] = new JsonArray(arguments.Select(a => (JsonNode)JsonValue.Create(a)!).ToArray()),
            ["cwd"] = context.Run.WorkingDirectory ?? directory,
            ["env"] = environment,
            ["stopAtEntry"] = false,
            ["justMyCode"] = true,
        })
        {
            Name = name,
        };
    }
}
