/*
 * Adds C and C++ support to the host when activated. It registers two language definitions and an
 * options page, then one CMake instance that the project system, build provider and test provider
 * all share. The build provider is created before the debugger, which uses it to build programs
 * before launching them, and the test provider is handed that same debugger. One Clangd instance
 * backs both the language server and its install command. When CMake reports a new compilation
 * database, a restart of the language servers is posted to the synchronization context captured
 * during activation.
 */
using System;
using System.Threading;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

/// <summary>Adds C and C++: their languages, options, the CMake project system, builds, debugging, tests, project templates and the clangd language server.</summary>
public sealed class CppPlugin : IPlugin
{
    /// <summary>File extensions of C++ sources and headers; .c files belong to the separate C language.</summary>
    internal static readonly string[] CppExtensions = [".cpp", ".cc", ".cxx", ".c++", ".cppm", ".ixx", ".h", ".hh", ".hpp", ".hxx", ".h++", ".inl", ".ipp", ".tpp"];

    public void Activate(IPluginContext context)
    {
        // C claims only .c, so headers such as .h are opened as C++ through CppExtensions.
        context.Languages.Register(new LanguageDefinition("c", "C", [".c"]) { TextMateScope = "source.c", LineComment = "//" });
        context.Languages.Register(new LanguageDefinition("cpp", "C++", CppExtensions) { TextMateScope = "source.cpp", LineComment = "//" });

        var settings = context.Settings;
        // The option keys are read elsewhere by name: CppDebugger reads "lldbDapPath", and
        // configureOnOpen is read below, so renaming a key means changing every reader. On Windows
        // the lldb-dap placeholder says CodeLLDB because the debugger ignores that setting there.
        settings.RegisterPage(new OptionsPage("C++",
            new BoolOption("languageServer", "Enable C and C++ IntelliSense (clangd)", true) { Description = "Errors as you type, completion, hover, Go to Definition, references, formatting (with the project's .clang-format) and an outline. clangd reads the compile_commands.json CMake writes (in the folder, or its build folder), so it compiles each file as the build does." },
            new StringOption("clangdPath", "clangd", "") { Browse = PathKind.File, Placeholder = "clangd", Description = "Leave empty to use clangd from your PATH, else Visual Studio's (its C++ Clang tools), else TordaTia Studio's own copy: Tools › C++ › Install clangd (23.1.0)." },
            new StringOption("cmakePath", "CMake", "") { Browse = PathKind.File, Placeholder = "cmake", Description = "Leave empty to use cmake from your PATH, else Visual Studio's (its C++ CMake tools). Builds use Ninja when it's on the PATH or comes with Visual Studio." },
            new StringOption("lldbDapPath", "lldb-dap", "") { Browse = PathKind.File, Placeholder = OperatingSystem.IsWindows() ? "CodeLLDB" : "lldb-dap", Description = OperatingSystem.IsWindows()
                ? "On Windows, C++ is debugged with CodeLLDB (an LLDB that reads MSVC's PDBs), which TordaTia Studio downloads the first time you debug."
                : "Leave empty to use lldb-dap from your PATH (or Xcode's), else CodeLLDB 1.12.3, which TordaTia Studio downloads the first time you debug." },
            new BoolOption("configureOnOpen", "Configure CMake projects when they open", true) { Description = "Runs CMake in the background when a folder with a CMakeLists.txt opens, and again when its CMakeLists.txt files change, so Project Explorer shows its targets and IntelliSense compiles each file as the build does. On Windows, MSVC is used through Visual Studio's developer environment." }));

        var cmake = new CMake(settings, new DeveloperEnvironment());

        // Once CMake writes a compilation database, the language servers are restarted on the UI thread.
        var ui = SynchronizationContext.Current;
        // If no synchronization context was current during activation, ui is null and nothing is
        // posted, so the servers are not restarted.
        cmake.CompilationDatabaseCreated += _ => ui?.Post(_ => context.Commands.ExecuteAsync("tools.restartLanguageServers"), null);

        // The lambda reads configureOnOpen each time it is called, so changing the option takes
        // effect without reactivating the plugin.
        context.ProjectSystems.Register(new CMakeProjectSystem(cmake,
            () => settings.GetBool("configureOnOpen"), context.Output.GetPane("CMake")));

        var build = new CMakeBuildProvider(cmake);
        context.BuildProviders.Register(build);

        // The debugger takes the build provider so that PrepareAsync builds the program before it
        // is launched.
        var debugger = new CppDebugger(context, build);
        context.DebugProviders.Register(debugger);

        context.TestProviders.Register(new CTestProvider(cmake, debugger));

        foreach (var template in CppTemplates.All())
        {
            context.ProjectTemplates.Register(template);
        }

        // The language server serves both C and C++ files, and a command installs clangd.
        var clangd = new Clangd(context);
        // The language server serves both the "c" and "cpp" ids registered above and starts
        // through clangd.CreateLaunch.
        context.LanguageServers.Register(new LanguageServerDefinition(
            "clangd",
            "C/C++ language server (clangd)",
            ["c", "cpp"],
            clangd.CreateLaunch)
        {
            InstallHint = "Install it with Tools › C++ › Install clangd, or install LLVM (clangd on the PATH), or set its path in Tools › Options › C++.",
        });
        context.Commands.Register(new CommandDefinition(
            "cpp.installClangd",
            "_Install clangd",
            clangd.InstallAsync)
        {
            Menu = "Tools/C++",
            Order = 0,
        });
    }
}
