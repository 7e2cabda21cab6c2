namespace TordaTia.Plugin.Cpp;

using TordaTia.Sdk;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text;

// CMake building.
//
// Where CMake puts things:
//
//   <project>\CMakeLists.txt
//   <project>\build\compile_commands.json        — the compilation database, always here
//   <project>\build\<Configuration>\             — the build directory, unless a configure preset names its binaryDir
//
// A `CMAKE_BUILD_TYPE` cache entry plus a per-configuration directory is why there's no Debug/Release pair to maintain.

/// <summary>
/// CMake building: configures with the Ninja generator and the build type matching the configuration, keeping
/// <c>compile_commands.json</c> in <c>&lt;project&gt;/build/</c> (clangd reads it there).
/// </summary>
internal sealed class CMake(IPluginSettings settings, DeveloperEnvironment developerEnvironment)
{
    public const string ListsFile = "CMakeLists.txt";

    /// <summary>
    /// The build types CMake ships with, in CMake's order. <see cref="Configurations"/> uses these when the project has no
    /// configure presets in <c>CMakePresets.json</c>.
    /// </summary>
    public static readonly string[] BuildTypes = ["Debug", "Release", "RelWithDebInfo", "MinSizeRel"];

    private const string MissingCMake =
        "CMake wasn't found. Install it (https://cmake.org, or Visual Studio's \"C++ CMake tools\"), or set its path in Tools › Options › C++.";

    // One lock per folder: two `cmake --build`s of the same tree can't run at once, and build+debug must queue, not step on each other.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The configuration each project was last configured with — <see cref="CurrentConfiguration"/> reads it.</summary>
    private readonly ConcurrentDictionary<string, string> _lastConfiguration =
        new(StringComparer.OrdinalIgnoreCase);

    public event Action<string>? Configured;
    public event Action<string>? CompilationDatabaseCreated;

    public static bool IsProject(string folder) => File.Exists(Path.Combine(folder, ListsFile));

    /// <summary>
    /// A project's configurations: its <c>CMakePresets.json</c> <b>configure</b> presets, or <see cref="BuildTypes"/> when
    /// it has none.
    /// </summary>
    public static IReadOnlyList<string> Configurations(string root)
    {
        var configurePresets = CMakePresets.Read(root)?.ConfigurePresets;
        // A missing presets file and an empty configure-preset list both fall back to BuildTypes.
        // The list is therefore never empty, and CurrentConfiguration's [0] always exists.
        return configurePresets is { Count: > 0 }
            ? [.. configurePresets.Select(p => p.Name)]
            : BuildTypes;
    }

    /// <summary>The configuration a program/test command — or anything with no configuration stated — builds and runs.</summary>
    public string CurrentConfiguration(string root) =>
        _lastConfiguration.TryGetValue(root, out var last) && Configurations(root).Contains(last) ? last : Configurations(root)[0];

    /// <summary>
    /// Where a configuration's build directory is: its <b>configure preset's</b> <c>binaryDir</c> when the project's
    /// <c>CMakePresets.json</c> names one, else <c>build/&lt;configuration&gt;</c>.
    /// </summary>
    public static string BuildDirectory(string root, string configuration)
    {
        // Preset names match case-sensitively. A stock build type with no preset of its name lands
        // in build/<type>.
        var preset = CMakePresets.Read(root)?.ConfigurePresets.FirstOrDefault(p => p.Name == configuration);
        return preset?.BinaryDirectory is string dir ? dir : Path.Combine(root, "build", configuration);
    }

    /// <summary>The configuration's target list, or null when it hasn't been configured yet.</summary>
    public static CMakeCodeModel? CodeModel(string root, string configuration) =>
        CMakeFileApi.Read(BuildDirectory(root, configuration), BuildTypes.Contains(configuration) ? configuration : null);

    /// <summary>
    /// CMake: the configured path, else the one on PATH, else Visual Studio's.
    /// </summary>
    public string? FindCMake()
    {
        // A whitespace-only setting counts as unset. A set path is returned without checking that
        // it exists.
        var configured = settings.GetString("cmakePath").Trim();
        return configured is { Length: > 0 }
            ? configured
            : Clangd.OnPath("cmake")
                ?? (VisualStudio.Find("Microsoft.VisualStudio.Component.VC.Tools.x86.x64") is { } vs
                    ? VisualStudio.Tool(vs, "Common7", "IDE", "CommonExtensions", "Microsoft", "CMake", "CMake", "bin", "cmake.exe")
                    : null);
    }

    /// <summary>CTest, next to CMake's own binary.</summary>
    public string? FindCTest()
    {
        var cmake = FindCMake();
        var folder = cmake is null ? null : Path.GetDirectoryName(cmake);
        // A configured bare name like "cmake" has an empty directory, and a root path has none.
        // Both fall back to finding ctest on PATH.
        if (folder is not { Length: > 0 }) return Clangd.OnPath("ctest");
        // This path isn't checked for existence.
        return Path.Combine(folder, OperatingSystem.IsWindows() ? "ctest.exe" : "ctest");
    }

    /// <summary>The environment processes run in: Visual Studio's Developer environment, where one is installed.</summary>
    public Task<IReadOnlyDictionary<string, string>?> EnvironmentAsync() => developerEnvironment.GetAsync();

    private static string? FindNinja() =>
        Clangd.OnPath("ninja")
            ?? (VisualStudio.Find("Microsoft.VisualStudio.Component.VC.Tools.x86.x64") is { } vs
                ? VisualStudio.Tool(vs, "Common7", "IDE", "CommonExtensions", "Microsoft", "CMake", "Ninja", "ninja.exe")
                : null);

    /// <summary>
    /// The configure arguments for one configuration: its configure preset (with our build directory when the preset
    /// names none), else the source and build directories, Ninja for a fresh build directory when it's found, and the
    /// build type.
    /// </summary>
    internal static List<string> ConfigureArguments(
        string root, string configuration, string buildDirectory, string? ninja, CMakeConfigurePreset? preset)
    {
        // Example with no preset, Ninja found, no cache yet, root C:\p and Debug: -S C:\p -B
        // C:\p\build\Debug -G Ninja -DCMAKE_MAKE_PROGRAM=<ninja> -DCMAKE_BUILD_TYPE=Debug
        // -DCMAKE_EXPORT_COMPILE_COMMANDS=ON.
        var arguments = preset is not null
            ? ["--preset", preset.Name]
            : (List<string>)["-S", root, "-B", buildDirectory];
        // A preset without binaryDir gets the -B that BuildDirectory falls back to. That way
        // configure, build and the file-API reply all use build/<preset name>.
        if (preset is not null && preset.BinaryDirectory is null)
            arguments.AddRange(["-B", buildDirectory]);
        // The generator is passed only for a fresh tree. CMake refuses a generator that differs
        // from the one in an existing cache, so a configured tree keeps whatever it was created
        // with.
        if (preset is null && ninja is not null && !File.Exists(Path.Combine(buildDirectory, "CMakeCache.txt")))
            arguments.AddRange(["-G", "Ninja", "-DCMAKE_MAKE_PROGRAM=" + ninja]);
        // A preset picks its own generator. Only a Ninja one, matched case-sensitively, gets the
        // Ninja found here as its make program.
        if (preset is not null && ninja is not null && preset.Generator?.Contains("Ninja", StringComparison.Ordinal) == true)
            arguments.Add("-DCMAKE_MAKE_PROGRAM=" + ninja);
        // A preset carries its own build type, so it's set only without one.
        if (preset is null)
            arguments.Add("-DCMAKE_BUILD_TYPE=" + configuration);
        // Added for presets too, so every configuration produces the database that AfterConfigure
        // copies to build/.
        arguments.Add("-DCMAKE_EXPORT_COMPILE_COMMANDS=ON");
        return arguments;
    }

    /// <summary>
    /// Configures a build directory, holding its lock, in the Developer environment, so this works for a user who has
    /// only a VS install.
    /// </summary>
    public async Task<int> ConfigureAsync(string root, string configuration, IOutputPane output, CancellationToken cancellationToken)
    {
        // Keyed by build directory, ignoring case, so configurations that share a binaryDir also
        // share a lock. Gates are never removed.
        var gate = _locks.GetOrAdd(BuildDirectory(root, configuration), _ => new SemaphoreSlim(1, 1));
        // The wait sits outside try. A cancelled wait throws before the gate is held, so finally
        // never releases a slot it didn't take.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // SemaphoreSlim isn't reentrant. BuildAsync already holds this gate, so it calls
            // ConfigureLockedAsync directly, because going through ConfigureAsync would wait on
            // itself forever.
            return await ConfigureLockedAsync(root, configuration, output, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Precondition: the caller holds the gate for this configuration's build directory.
    /// </summary>
    private async Task<int> ConfigureLockedAsync(string root, string configuration, IOutputPane output, CancellationToken cancellationToken)
    {
        var cmake = FindCMake();
        if (cmake is null)
        {
            output.WriteLine(MissingCMake);
            // -1 stands for "no CMake"; callers treat any nonzero code as failure.
            return -1;
        }

        var buildDirectory = BuildDirectory(root, configuration);

        // The file-API query goes in before every configure: that's when it's read, and the reply lands in the build
        // directory. The next configure picks up a CMakeLists.txt change, a new file — everything the model carries.
        CMakeFileApi.WriteQuery(buildDirectory);
        var preset = CMakePresets.Read(root)?.ConfigurePresets.FirstOrDefault(p => p.Name == configuration);
        // Recorded before CMake runs, so even a failed configure becomes the current
        // configuration.
        _lastConfiguration[root] = configuration;

        // Read before CMake runs, so AfterConfigure can tell whether this run created the
        // database.
        var hadDatabase = File.Exists(CompilationDatabase(root));
        var arguments = ConfigureArguments(root, configuration, buildDirectory, FindNinja(), preset);

        var exitCode = await ProcessRunner.RunAsync(cmake, arguments, root, await developerEnvironment.GetAsync(), output, cancellationToken);
        // Runs whatever the exit code, since a failing configure can still leave a reply or
        // database behind.
        AfterConfigure(root, buildDirectory, hadDatabase);
        return exitCode;
    }

    /// <summary>
    /// Builds the project folder into its configuration's build folder — configuring first when that folder holds no
    /// cache or no file-API reply yet. Build and Rebuild are both this — Ninja rebuilds whatever's stale.
    ///
    /// <c>--target</c> builds one target by name ("clean" builds CMake's own <c>clean</c> target). For one of CMake's
    /// stock build types without a build preset the configuration is also named with <c>--config</c>: multi-config
    /// generators pick their configuration by it, single-config ones ignore it.
    /// </summary>
    /// <returns>The exit code of the configure when it failed, else of <c>cmake --build</c>.</returns>
    public async Task<int> BuildAsync(string root, string configuration, string? target, IOutputPane output, CancellationToken cancellationToken)
    {
        // The gate is taken before the unconfigured check, so the check and the configure it
        // triggers happen as one step.
        var buildDirectory = BuildDirectory(root, configuration);
        var gate = _locks.GetOrAdd(buildDirectory, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            var cmake = FindCMake();
            if (cmake is null)
            {
                output.WriteLine(MissingCMake);
                return -1;
            }

            // Unconfigured → configure first, in this same lock, so build and run can queue without a visible error.
            if (!File.Exists(Path.Combine(buildDirectory, "CMakeCache.txt")) || CMakeFileApi.ReplyIndex(buildDirectory) is null)
            {
                var configureCode = await ConfigureLockedAsync(root, configuration, output, cancellationToken);
                if (configureCode is not 0)
                    return configureCode;
            }

            // Which configuration last built here — so an unstated-configuration command (run, test) builds and runs this one.
            _lastConfiguration[root] = configuration;

            // A build preset the project ships for this configuration is built by its name.
            var presetName = CMakePresets.Read(root)?.BuildPresetFor(configuration);
            // A build preset names its own build directory, so buildDirectory isn't passed then.
            var arguments = presetName is null ? ["--build", buildDirectory] : (List<string>)["--build", "--preset", presetName];
            // Preset names aren't CMake configurations, so --config is given only for the stock
            // build types.
            if (presetName is null && BuildTypes.Contains(configuration))
                arguments.AddRange(["--config", configuration]);
            if (target is not null)
                arguments.AddRange(["--target", target]);

            // A build can re-run the configure and recreate compile_commands.json: AfterConfigure copies it to build/ and
            // tells clangd when it's new.
            var hadDatabase = File.Exists(CompilationDatabase(root));
            var exitCode = await ProcessRunner.RunAsync(cmake, arguments, root, await developerEnvironment.GetAsync(), output, cancellationToken);
            AfterConfigure(root, buildDirectory, hadDatabase);
            return exitCode;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// CMake's own <c>clean</c> target. Refuses when the build directory was never configured: a first configure just to
    /// delete stuff would leave a database behind that nobody asked for.
    /// </summary>
    public Task<int> CleanAsync(string root, string configuration, IOutputPane output, CancellationToken cancellationToken)
    {
        var buildDirectory = BuildDirectory(root, configuration);
        // Nothing to clean counts as success. With a cache but no file-API reply, BuildAsync still
        // configures before cleaning.
        if (!File.Exists(Path.Combine(buildDirectory, "CMakeCache.txt")))
        {
            output.WriteLine("Nothing to clean: " + configuration + " hasn't been configured.");
            return Task.FromResult(0);
        }
        return BuildAsync(root, configuration, "clean", output, cancellationToken);
    }

    /// <summary>The project's, for the user's editors and clangd.</summary>
    private static string CompilationDatabase(string root) => Path.Combine(root, "build", "compile_commands.json");

    /// <summary>
    /// The configure's aftermath: the configuration's own compilation database is copied up to <c>build/</c> — the one place
    /// the user and clangd look. And because that database — the one that makes clangd realize the project — materializes
    /// on the <i>first</i> successful configure, <see cref="CompilationDatabaseCreated"/> fires once for the 0 → 1
    /// transition: the tree isn't configured when it's opened.
    /// </summary>
    private void AfterConfigure(string root, string buildDirectory, bool hadDatabase)
    {
        var produced = Path.Combine(buildDirectory, "compile_commands.json");
        var stable = CompilationDatabase(root);
        try
        {
            // When a preset's binaryDir is build/ itself, the produced and stable paths are one
            // file, and the copy is skipped.
            if (File.Exists(produced) && !string.Equals(Path.GetFullPath(produced), Path.GetFullPath(stable), StringComparison.OrdinalIgnoreCase))
            {
                // build/ may not exist yet when the build directory lies elsewhere.
                Directory.CreateDirectory(Path.GetDirectoryName(stable)!);
                File.Copy(produced, stable, overwrite: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The copy updates a view, not the project.
        }

        // A file-API reply is there: the target list may have changed.
        if (CMakeFileApi.ReplyIndex(buildDirectory) is not null)
            Configured?.Invoke(root);

        // The database first appears (or appears anew after a clean) once its configuration is configured.
        if (!hadDatabase && File.Exists(stable))
            CompilationDatabaseCreated?.Invoke(root);
    }
}
