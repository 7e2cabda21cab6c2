using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.DotNet.Tests;

/// <summary>The Visual Basic language server as the plug-in ships and starts it: from its vb-server/ folder.</summary>
public sealed class VbServerTests
{
    /// <summary>The plug-in's context, installed where its build put it.</summary>
    public class InstalledContext : DispatchProxy
    {
        internal IPluginContext Inner = null!;

        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.Name == "get_PluginDirectory" ? DesignHostTests.PluginOutput() : method.Invoke(Inner, args);
    }

    [Fact]
    public async Task ShippedServerAnswersOverStandardStreams()
    {
        var recording = new RecordingPluginContext("tordatia.dotnet");
        var context = DispatchProxy.Create<IPluginContext, InstalledContext>();
        ((InstalledContext)(object)context).Inner = recording;
        new DotNetPlugin().Activate(context);
        var launch = recording.All<LanguageServerDefinition>().Single(d => d.Id == "tordatia-vb").Launch(null!)!;
        Assert.Equal(Path.Combine(DesignHostTests.PluginOutput(), "vb-server", "TordaTia.VbLanguageServer.dll"), Assert.Single(launch.Arguments));

        var start = new ProcessStartInfo(launch.Command, launch.Arguments) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using var server = Process.Start(start)!;
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        try
        {
            var peer = MessagePeer.Start(server);
            var initialized = await peer.CallAsync("initialize", new JsonObject { ["processId"] = null, ["capabilities"] = new JsonObject() });
            Assert.True((bool?)initialized!["capabilities"]!["hoverProvider"]);
            var uri = new Uri(Path.Combine(Path.GetTempPath(), "Loose.vb")).AbsoluteUri;
            peer.Notify("textDocument/didOpen", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = uri, ["languageId"] = "vb", ["version"] = 1, ["text"] = "Module M\n    Sub Main()\n        Dim count As Integer = 1\n        count += 1\n    End Sub\nEnd Module\n" },
            });
            var hover = await peer.CallAsync("textDocument/hover", new JsonObject
            {
                ["textDocument"] = new JsonObject { ["uri"] = uri },
                ["position"] = new JsonObject { ["line"] = 3, ["character"] = 9 },
            });
            Assert.Contains("count As Integer", (string?)hover!["contents"]!["value"]);
            await peer.CallAsync("shutdown", null);
            peer.Notify("exit", null);
            await server.WaitForExitAsync(TestContext.Current.CancellationToken).WaitAsync(TimeSpan.FromSeconds(30), TestContext.Current.CancellationToken);
        }
        finally
        {
            if (!server.HasExited) server.Kill();
        }
    }
}
