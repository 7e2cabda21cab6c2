using System.Runtime.InteropServices;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// Finds clangd — the language server behind C and C++ editing — and describes how to run it: the one
/// set in the options, the one on the PATH, the one in Visual Studio's "C++ Clang tools" workload, or the
/// one this plugin downloads into its user-data folder.
/// </summary>
internal sealed class Clangd
{
    /// <summary>
    /// Version is part of the download URL, the zip names in Release and ManagedInstallDirectory.
    /// Changing it means the three hashes must change too, and a clangd downloaded under the old
    /// version is no longer found.
    /// </summary>
    public const string Version = "23.1.0";
    public const string Command = "clangd";

    private IPluginContext _context;
    private PinnedDownload? _download;
    private bool _offeredInstall;

    /// <summary>The configured clangd, else the one on the PATH, in Visual Studio or in the download folder, or null when it cannot be found.</summary>
    internal static string? Find(string configured, Func<string, string?> onPath, Func<string?> visualStudio, string managedDirectory) =>
        configured.Trim() is { Length: > 0 } path ? path : onPath(Command) ?? visualStudio() ?? FindInRelease(managedDirectory);

    /// <summary>Where the Visual Studio workload puts clangd, or null when it isn't installed.</summary>
    internal static string? FromVisualStudio()
    {
        var install = VisualStudio.Find(ClangToolsComponent);
        if (install is null)
            return null;
        // Any architecture other than ARM64 uses the x64 folder. If that has no clangd, the flat
        // Llvm\bin folder is tried next.
        var architecture = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "ARM64" : "x64";
        return VisualStudio.Tool(install, "VC", "Tools", "Llvm", architecture, "bin", ExecutableName)
            ?? VisualStudio.Tool(install, "VC", "Tools", "Llvm", "bin", ExecutableName);
    }

    /// <summary>
    /// The default MSVC toolset directory of the Visual Studio C++ build tools, ending in a directory
    /// separator, or null when the build tools or the toolset aren't installed.
    /// </summary>
    internal static string? MsvcToolsDirectory()
    {
        var install = VisualStudio.Find(CppBuildToolsComponent);
        if (install is null)
            return null;
        var version = Path.Combine(install, "VC", "Auxiliary", "Build", "Microsoft.VCToolsVersion.default.txt");
        // The version file's text ends with a newline, so it is trimmed before it is used as a
        // directory name.
        var toolset = File.Exists(version) ? Path.Combine(install, "VC", "Tools", "MSVC", File.ReadAllText(version).Trim()) : null;
        return toolset is null || !Directory.Exists(toolset) ? null : toolset + Path.DirectorySeparatorChar;
    }

    /// <summary>
    /// The environment clangd is launched with on Windows, pointing it at the MSVC tools; null on other
    /// systems, when VCToolsInstallDir is already set, or when the tools cannot be found.
    /// </summary>
    internal static Dictionary<string, string>? MsvcEnvironment(Func<string, string?> environment, Func<string?> msvcTools) =>
        OperatingSystem.IsWindows() && environment("VCToolsInstallDir") is not { Length: > 0 }
                && msvcTools() is { } directory
            ? new() { ["VCToolsInstallDir"] = directory, ["INCLUDE"] = "", ["EXTERNAL_INCLUDE"] = "" }
            : null;

    /// <summary>
    /// The clangd in the <c>bin</c> directory of a release unzipped into the directory, or null when
    /// there is none.
    /// </summary>
    internal static string? FindInRelease(string directory)
    {
        if (!Directory.Exists(directory))
            return null;
        // Each subfolder is treated as an unzipped release, and the first one with bin/clangd is
        // used.
        return Directory.EnumerateDirectories(directory)
            .Select(d => Path.Combine(d, "bin", ExecutableName))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>The full path of the command on the PATH, trying each PATHEXT extension on Windows.</summary>
    internal static string? OnPath(string command)
    {
        string[] extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];
        return (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(directory => extensions.Select(extension => Path.Combine(directory.Trim('"'), command + extension)))
            .FirstOrDefault(File.Exists);
    }

    public Clangd(IPluginContext context) => _context = context;

    /// <summary>The launch for clangd, or null when it cannot be found (which starts a download offer).</summary>
    public LanguageServerLaunch? CreateLaunch()
    {
        // With the language server turned off, no clangd is looked for and no download is offered.
        if (!_context.Settings.GetBool("languageServer"))
            return null;
        // The clangdPath setting overrides every search. A blank or whitespace-only setting falls
        // through to the PATH, then Visual Studio, then the download folder.
        var path = Find(_context.Settings.GetString("clangdPath"), OnPath, FromVisualStudio, ManagedInstallDirectory);
        if (path is null)
        {
            OfferInstall();
            return null;
        }
        // Environment is null on other systems, when VCToolsInstallDir is already set, or when the
        // MSVC tools are missing. In those cases clangd keeps the inherited environment.
        return new LanguageServerLaunch(path, Arguments) { Environment = MsvcEnvironment(Environment.GetEnvironmentVariable, MsvcToolsDirectory) };
    }

    /// <summary>Downloads clangd for this system into the user-data folder, and reports whether it worked.</summary>
    public Task<bool> InstallAsync()
    {
        (string Zip, string Sha256)? release = Release;
        if (release is null)
        {
            _context.Output.GetPane("C++").WriteLine(
                "clangd has no release for this system; install LLVM's clangd with your package manager and use Tools › Restart Language Servers.");
            // Nothing is downloaded, and the caller gets false.
            return Task.FromResult(false);
        }
        (string zip, string sha256) = release.Value;
        // The PinnedDownload is created once and reused by later calls in the session.
        return (_download ??= new PinnedDownload(
            _context, "clangd " + Version, new Uri("https://github.com/clangd/clangd/releases/download/" + Version + "/" + zip),
            sha256, ManagedInstallDirectory, FindInRelease)).InstallAsync(true);
    }

    /// <summary>The data folder this install keeps.</summary>
    private static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaTia", "Studio", Command);

    /// <summary>Where this install's clangd lives.</summary>
    public static string ManagedInstallDirectory => Path.Combine(DataDirectory, Version);

    /// <summary>The executable's name on this system.</summary>
    private static string ExecutableName => OperatingSystem.IsWindows() ? Command + ".exe" : Command;

    /// <summary>The release for this system and its SHA-256, or null where there isn't one.</summary>
    internal static (string Zip, string Sha256)? Release
    {
        get
        {
            if (OperatingSystem.IsWindows())
                return ("clangd-windows-" + Version + ".zip", "23412a240756a162e7b98a282f36aa2a23a88db5ce16a0cbc4fef7253768c810");
            if (OperatingSystem.IsMacOS())
                return ("clangd-mac-" + Version + ".zip", "1082e6638223b785ca2daf0939f13afcd0bb95c84ee9a4bbaff4745365159253");
            // Only x64 Linux has a release. Other Linux architectures get null and are told to use
            // a package manager.
            if (OperatingSystem.IsLinux() && RuntimeInformation.OSArchitecture == Architecture.X64)
                return ("clangd-linux-" + Version + ".zip", "e53b1a96196095faedb7642cf64964f7fb9ad4a0c1f00dd2c172a3d9dcbafdfd");
            return null;
        }
    }

    /// <summary>One prompt per session, from the first file of a language with no clangd to be found.</summary>
    private void OfferInstall()
    {
        if (_offeredInstall)
            return;
        // The flag is set before the prompt is awaited, so files opened while the prompt is still
        // showing don't raise a second one.
        _offeredInstall = true;
        if (Release is not null)
            _ = OfferInstallAsync();
        else
            _ = ExplainNoReleaseAsync();
    }

    /// <summary>Says that this system is not one clangd can be downloaded for.</summary>
    private Task ExplainNoReleaseAsync() =>
        _context.Shell.ShowMessageAsync("C++ IntelliSense",
            "C and C++ errors, completion and Go to Definition need clangd, LLVM's language server, which wasn't found on the PATH.\n\n" +
            "clangd publishes no download for this system, so install it with your package manager (such as \"sudo apt install clangd\"), " +
            "or set its path in Tools › Options › C++, then use Tools › Restart Language Servers.", ["OK"]);

    private async Task OfferInstallAsync()
    {
        if (await _context.Shell.ShowMessageAsync("C++ IntelliSense",
                $"C and C++ errors, completion and Go to Definition need clangd, LLVM's language server, which wasn't found on the PATH or in Visual Studio.\n\n" +
                $"Download and install clangd {Version} now (about {(OperatingSystem.IsWindows() ? 30 : 110)} MB)? " +
                "It is installed for TordaTia Studio only, in your user data folder.", ["_Install", "Not Now"]) == "Install")
            await InstallAsync();
    }

    /// <summary>The Visual Studio component that carries clangd itself, on Windows.</summary>
    private const string ClangToolsComponent = "Microsoft.VisualStudio.Component.VC.Llvm.Clang";
    /// <summary>The Visual Studio component with the MSVC build tools.</summary>
    private const string CppBuildToolsComponent = "Microsoft.VisualStudio.Component.VC.Tools.x86.x64";
    /// <summary>The arguments clangd is started with.</summary>
    internal static readonly string[] Arguments =
        ["--background-index", "--clang-tidy", "--header-insertion=iwyu", "--log=error"];
}
