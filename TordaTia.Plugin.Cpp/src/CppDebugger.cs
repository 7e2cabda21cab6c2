using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

/// <summary>Debugs C and C++ programs by building them with CMake, then launching the executable under an LLDB Debug Adapter Protocol adapter.
/// Outside Windows, a configured <c>lldb-dap</c>, one on the <c>PATH</c> (or <c>lldb-vscode</c>) or Xcode's is used; otherwise, and always on Windows, CodeLLDB is downloaded with the user's consent.</summary>
internal sealed class CppDebugger : IDebugProvider
{
    /// <summary>
    /// This version is both the release tag in the download URL and the name of the install folder,
    /// so a new version installs beside the old one. The SHA-256 values below belong to this
    /// release and must change with it.
    /// </summary>
    public const string CodeLldbVersion = "1.12.3";

    private readonly IPluginContext context;
    private readonly CMakeBuildProvider build;

    public CppDebugger(IPluginContext context, CMakeBuildProvider build)
    {
        this.context = context;
        this.build = build;
    }

    public string Id => "lldb";

    public string DisplayName => "C++ (LLDB)";

    public int GetAffinity(BuildContext buildContext)
    {
        return build.GetAffinity(buildContext);
    }

    /// <summary>The pinned CodeLLDB release for this platform: its .vsix package and the package's SHA-256, or <c>null</c> where there is none.</summary>
    internal static (string Package, string Sha256)? CodeLldbRelease
    {
        get
        {
            // A package exists only for x64 on Windows and for x64 or Arm64 on Linux and macOS.
            // Any other combination, such as Windows on Arm64, returns null.
            switch (RuntimeInformation.OSArchitecture)
            {
                case Architecture.X64 when OperatingSystem.IsWindows():
                    return ("codelldb-win32-x64.vsix", "a916e509308dac817732f63ca604a8b93ed29cd16f38a2fa9f0b64ed58e8f51a");
                case Architecture.X64 when OperatingSystem.IsLinux():
                    return ("codelldb-linux-x64.vsix", "1cd7f386598022b51a5b93b9ffa23e812b23f519cfe1833384ec4bef4bfd1be1");
                case Architecture.Arm64 when OperatingSystem.IsLinux():
                    return ("codelldb-linux-arm64.vsix", "0887f67d440554617894266f80706b700907c36b95e6e49d23b95a0e05318101");
                case Architecture.X64 when OperatingSystem.IsMacOS():
                    return ("codelldb-darwin-x64.vsix", "e25cc716b94c62c07fec268ff2785d2b797245b160502baef8b9c970a0c4d8e8");
                case Architecture.Arm64 when OperatingSystem.IsMacOS():
                    return ("codelldb-darwin-arm64.vsix", "2f114a990e1b368dd1dbd33c80c0e719767af2d228391ec0df0571c957f9ac91");
            }

            return null;
        }
    }

    /// <summary>
    /// The install is per user, with one folder for each version.
    /// </summary>
    public static string CodeLldbDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TordaTia", "Studio", "codelldb", CodeLldbVersion);

    internal static string? FindCodeLldb(string directory)
    {
        // CodeLLDB counts as installed only when the adapter executable exists at
        // extension/adapter in the directory.
        string adapter = Path.Combine(
            directory, "extension", "adapter",
            OperatingSystem.IsWindows() ? "codelldb.exe" : "codelldb");
        return File.Exists(adapter) ? adapter : null;
    }

    /// <summary>The lldb-dap adapter to use: the configured path, else <c>lldb-dap</c> or <c>lldb-vscode</c> on the <c>PATH</c>, else Xcode's. Always <c>null</c> on Windows.</summary>
    internal static string? FindLldbDap(string configured, Func<string, string?> onPath, Func<string?> xcode)
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows, CodeLLDB is used.
            return null;
        }

        // A setting of only whitespace counts as empty, so the PATH is searched. A non-empty path
        // is returned without checking that it exists.
        string given = configured.Trim();
        // xcode() runs only when neither name is on the PATH, because it starts a process.
        return given.Length > 0 ? given
            : onPath("lldb-dap") ?? onPath("lldb-vscode") ?? xcode();
    }

    /// <summary>Where Xcode's lldb-dap is, as reported by <c>xcrun</c>, on a Mac.</summary>
    private static string? FromXcode()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }

        try
        {
            var start = new ProcessStartInfo("xcrun", ["-f", "lldb-dap"])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var xcrun = Process.Start(start)!;
            // Standard output is read to the end before waiting, so a full pipe cannot keep xcrun
            // from exiting.
            string path = xcrun.StandardOutput.ReadToEnd().Trim();
            xcrun.WaitForExit(10_000);
            // A failed xcrun or a reported path that doesn't exist gives null, and the search
            // moves on to CodeLLDB.
            return xcrun.ExitCode == 0 && File.Exists(path) ? path : null;
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when xcrun itself cannot be started.
            return null;
        }
    }

    /// <summary>Finds a debugger, builds the program and returns its launch, or <c>null</c> when there is no debugger or the program could not be built.</summary>
    public async Task<DebugLaunch?> PrepareAsync(BuildContext buildContext, IOutputPane output, CancellationToken cancellationToken)
    {
        // The debugger is found first, and may be downloaded. A declined or failed download
        // therefore skips the build.
        var found = await FindDebuggerAsync(output);
        if (found is not { } debugger)
        {
            return null;
        }

        (string? program, int exitCode) = await build.BuildProgramAsync(buildContext, output, cancellationToken);
        if (program is null)
        {
            return null;
        }

        // Without a configured working directory, the program runs in its own folder.
        return Launch(debugger, program, buildContext.Run.ArgumentList,
            buildContext.Run.WorkingDirectory ?? Path.GetDirectoryName(program)!,
            buildContext.Run.Environment, Path.GetFileName(program), output);
    }

    internal async Task<DebugLaunch?> PrepareProgramAsync(string program, IReadOnlyList<string> arguments, string? workingDirectory, IReadOnlyDictionary<string, string?> environment, string name, IOutputPane output)
    {
        if (await FindDebuggerAsync(output) is not { } debugger)
        {
            return null;
        }

        return Launch(debugger, program, arguments, workingDirectory, environment, name, output);
    }

    /// <summary>
    /// Exactly one of the pair is set: Server holds an lldb-dap path and Inprocess a CodeLLDB path.
    /// The result is null when neither exists.
    /// </summary>
    private async Task<(string? Server, string? Inprocess)?> FindDebuggerAsync(IOutputPane output)
    {
        // Any lldb-dap found wins, so CodeLLDB is only used or downloaded when none is found.
        string? lldbDap = FindLldbDap(
            context.Settings.GetString("lldbDapPath"), Clangd.OnPath, FromXcode);
        if (lldbDap is not null)
        {
            return (lldbDap, null);
        }

        string? adapter = await EnsureCodeLldbAsync(output);
        return adapter is null ? null : (null, adapter);
    }

    private static DebugLaunch Launch((string? Server, string? Inprocess) debugger, string program, IReadOnlyList<string> arguments, string? workingDirectory, IReadOnlyDictionary<string, string?> environment, string name, IOutputPane output)
    {
        output.WriteLine($"Debugging {name} with {(debugger.Inprocess is not null ? $"CodeLLDB {CodeLldbVersion}" : debugger.Server!)}");

        if (debugger.Inprocess is null)
        {
            // The request type must match the adapter: "lldb-dap" for lldb-dap and "lldb" for
            // CodeLLDB.
            return new(DebugAdapter.Process(debugger.Server!), "lldb-dap", LldbDapLaunch(program, arguments, workingDirectory, environment)) { Name = name };
        }

        // CodeLLDB listens on a port; its standard output and error are shown as output.
        var adapter = DebugAdapter.Server(debugger.Inprocess, CodeLldbArguments) with
        {
            StandardOutputIsOutput = true,
            StandardErrorIsOutput = true,
        };
        return new(adapter, "lldb", CodeLldbLaunch(program, arguments, workingDirectory, environment)) { Name = name };
    }

    /// <summary>
    /// The settings value is one JSON argument. Its escaped quotes are C# syntax, not shell
    /// quoting.
    /// </summary>
    internal static readonly string[] CodeLldbArguments = ["--port", "{port}", "--settings", "{\"consoleMode\":\"evaluate\"}"];

    /// <summary>The launch request for CodeLLDB, whose request type is "lldb", with the program's output in the debug console.</summary>
    internal static JsonObject CodeLldbLaunch(string program, IReadOnlyList<string> arguments, string? workingDirectory, IReadOnlyDictionary<string, string?> environment) => new()
    {
        ["type"] = "lldb",
        ["request"] = "launch",
        ["name"] = Path.GetFileName(program),
        ["program"] = program,
        ["args"] = new JsonArray([.. arguments.Select(a => (JsonNode)a)]),
        ["cwd"] = workingDirectory,
        ["env"] = new JsonObject([.. environment.Select(e => new KeyValuePair<string, JsonNode?>(e.Key, e.Value))]),
        ["terminal"] = "console",
        ["stopOnEntry"] = false,
    };

    /// <summary>The launch request for lldb-dap, whose environment is a list of <c>KEY=VALUE</c> strings.</summary>
    internal static JsonObject LldbDapLaunch(string program, IReadOnlyList<string> arguments, string? workingDirectory, IReadOnlyDictionary<string, string?> environment) => new()
    {
        ["type"] = "lldb-dap",
        ["request"] = "launch",
        ["name"] = Path.GetFileName(program),
        ["program"] = program,
        ["args"] = new JsonArray([.. arguments.Select(a => (JsonNode)a)]),
        ["cwd"] = workingDirectory,
        ["env"] = new JsonArray([.. environment.Select(e => (JsonNode)$"{e.Key}={e.Value}")]),
        ["stopOnEntry"] = false,
    };

    /// <summary>Returns the installed CodeLLDB adapter, downloading it with the user's consent, or <c>null</c> (after saying why) when there is no release for this platform, no consent or the install fails.</summary>
    private async Task<string?> EnsureCodeLldbAsync(IOutputPane output)
    {
        // An existing install is used without asking again, even on a platform that has no
        // release.
        if (FindCodeLldb(CodeLldbDirectory) is { } installed)
        {
            return installed;
        }

        // This point is reached only when no lldb-dap was found, so without a release there is
        // nothing left to debug with.
        if (CodeLldbRelease is not (var package, var sha256))
        {
            output.WriteLine("Debugging C++ needs lldb-dap: install LLVM's lldb, or set its path in Tools › Options › C++.");
            return null;
        }

        string answer = await context.Shell.ShowMessageAsync(
            "C++ Debugger",
            $"Debugging C++ needs an LLDB debugger. Download and install CodeLLDB {CodeLldbVersion} now (about 50 MB)? It is installed for TordaTia Studio only, in your user data folder.",
            ["_Install", "Cancel"]);
        // The answer is compared with the label without its access-key underscore. Anything else,
        // including dismissing the dialog, counts as no consent.
        if (answer != "Install")
        {
            output.WriteLine("Debugging needs CodeLLDB (or lldb-dap on the PATH).");
            return null;
        }

        // The URL and the expected hash both come from the version and the platform's package, so
        // they always describe the same file.
        var url = new Uri($"https://github.com/vadimcn/codelldb/releases/download/v{CodeLldbVersion}/{package}");
        // The download is created once and kept for this debugger's lifetime, so later calls reuse
        // it.
        _download ??= new(context, $"CodeLLDB {CodeLldbVersion}", url, sha256, CodeLldbDirectory, FindCodeLldb);
        // The adapter is looked up again after the install, so a finished download without the
        // adapter still gives null.
        return await _download.InstallAsync(false) ? FindCodeLldb(CodeLldbDirectory) : null;
    }

    private PinnedDownload? _download;
}
