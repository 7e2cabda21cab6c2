using TordaTia.Core;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.FeaturePhone.Tests;

/// <summary>A folder of the test's own, deleted afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("featurephone-").FullName;

    public string Write(string relative, string text)
    {
        var file = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
        File.WriteAllText(file, text);
        return file;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>The plug-in as the shell loads it: its folder's plugin.json read by Core's loader, its one IPlugin
/// made in a load context of its own and activated.</summary>
static class Loaded
{
    public static RecordingPluginContext Activate()
    {
        var plugin = PluginLoader.Open(AppContext.BaseDirectory, [], false, new HashSet<string>())!;
        Assert.True(plugin.State == PluginState.Loaded, plugin.Error);
        var context = new RecordingPluginContext(plugin.Manifest.Id);
        plugin.Instance!.Activate(context);
        return context;
    }

    public static BuildContext Folder(string folder) => new(folder, null!);
}

/// <summary>A KaiOS 2.5 app Gecko 48 can run but for one line of app.js.</summary>
static class Apps
{
    public static void WriteKaiOs2(TempFolder app, string script = "document.body.textContent = window.name || 'Hi';\n")
    {
        app.Write("manifest.webapp", """
            {
              "name": "My Cool App!",
              "description": "A test app",
              "launch_path": "/index.html",
              "icons": { "56": "/icons/56.png", "112": "/icons/112.png" },
              "developer": { "name": "Tests" },
              "version": "1.0.0"
            }
            """);
        app.Write("index.html", "<!DOCTYPE html><html><body><script src=\"app.js\" defer></script></body></html>\n");
        app.Write("app.js", script);
        Directory.CreateDirectory(Path.Combine(app.Path, "icons"));
        File.WriteAllBytes(Path.Combine(app.Path, "icons", "56.png"), Png.AppIcon(56));
        File.WriteAllBytes(Path.Combine(app.Path, "icons", "112.png"), Png.AppIcon(112));
    }
}
