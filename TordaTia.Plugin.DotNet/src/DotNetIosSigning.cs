using System.Diagnostics;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// Publishes the open folder's iOS app as a signed .ipa, on a Mac: the signing identity and the provisioning profile
/// are the project's own (its iOS Signing properties), and the package's folder opens at the end. The lists those
/// properties offer come from the keychain and from the profiles Xcode downloaded.
/// </summary>
internal sealed partial class DotNetIosSigning(IPluginContext context)
{
    private string? _scannedRoot;
    private List<string> _apps = [];

    private IOutputPane Output => context.Output.GetPane(".NET");

    /// <summary>
    /// The workspace's apps, found as the build finds them: projects with an iOS target and an executable
    /// <c>OutputType</c>. Cached per workspace root.
    /// </summary>
    public IReadOnlyList<string> Apps()
    {
        var root = context.Workspace.RootPath;
        if (root != _scannedRoot)
        {
            _scannedRoot = root;
            _apps = DotNetBuildProvider.FindApps(root, p => DotNetIosProvider.IosFramework(p) is not null);
        }
        return _apps;
    }

    /// <summary>Clears the cache, so the next read scans again.</summary>
    public void Refresh() => _scannedRoot = null;

    public async Task PublishAsync()
    {
        var apps = Apps();
        if (apps.Count == 0)
        {
            await context.Shell.ShowMessageAsync("Publish iOS App", "The open folder has no .NET app with an iOS target.", ["OK"]);
            return;
        }

        if (await DotNetBuildProvider.ChooseAppAsync(context, apps) is not { } project) return;

        var output = Output;
        output.Activate();
        var framework = DotNetIosProvider.IosFramework(project)!.Value.Framework;
        // Taken before the publish runs, so this run's package is told from older ones.
        var started = DateTime.UtcNow;
        output.WriteLine($"Publishing {Path.GetFileNameWithoutExtension(project)} ({framework}, Release) as an .ipa, signed as its iOS Signing properties say");
        var status = await ProcessRunner.RunAsync("dotnet",
            ["publish", project, "-f", framework, "-c", "Release", "-nologo", "-p:ArchiveOnBuild=true", "-p:RuntimeIdentifier=ios-arm64"],
            Path.GetDirectoryName(project), output, CancellationToken.None);
        if (status != 0)
        {
            context.Shell.SetStatus("The iOS publish failed; see Output › .NET");
            return;
        }

        var bin = Path.Combine(Path.GetDirectoryName(project)!, "bin");
        var package = Directory.Exists(bin)
            ? Directory.EnumerateFiles(bin, "*.ipa", SearchOption.AllDirectories)
                .Where(f => File.GetLastWriteTimeUtc(f) >= started.AddSeconds(-2))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
            : null;
        output.WriteLine(package is null ? "The publish finished, but no .ipa was found under bin." : "Signed: " + package);
        if (package is null) return;
        try
        {
            using var revealed = Process.Start(new ProcessStartInfo(Path.GetDirectoryName(package)!) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The path is already in the output; opening the folder is a courtesy.
        }
    }

    /// <summary>The keychain's code signing identities, by name (<c>security find-identity -v -p codesigning</c>).</summary>
    public static IEnumerable<string> Identities()
    {
        string listing;
        try
        {
            using var security = Process.Start(new ProcessStartInfo("security", ["find-identity", "-v", "-p", "codesigning"])
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            listing = security.StandardOutput.ReadToEnd();
            security.WaitForExit();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return [];
        }
        // Lines read: 1) 0123ABCD… "Apple Development: Your Name (TEAMID)"
        return IdentityLine().Matches(listing).Select(m => m.Groups[1].Value).Distinct().ToList();
    }

    /// <summary>The names of the provisioning profiles Xcode keeps for this user.</summary>
    public static IEnumerable<string> Profiles()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders =
        [
            Path.Combine(home, "Library", "MobileDevice", "Provisioning Profiles"),
            Path.Combine(home, "Library", "Developer", "Xcode", "UserData", "Provisioning Profiles"),
        ];
        var names = new List<string>();
        foreach (var file in folders.Where(Directory.Exists).SelectMany(f => Directory.EnumerateFiles(f, "*.mobileprovision")))
        {
            try
            {
                // The signed file carries its property list as plain text.
                if (ProfileName().Match(File.ReadAllText(file)) is { Success: true } name)
                    names.Add(System.Net.WebUtility.HtmlDecode(name.Groups[1].Value));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
        return names.Distinct().Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    [GeneratedRegex("^\\s*\\d+\\)\\s+[0-9A-Fa-f]+\\s+\"([^\"]+)\"", RegexOptions.Multiline)]
    private static partial Regex IdentityLine();

    [GeneratedRegex("<key>Name</key>\\s*<string>([^<]*)</string>")]
    private static partial Regex ProfileName();
}
