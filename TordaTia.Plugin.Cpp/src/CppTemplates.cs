/*
 * Generates the files for four CMake-based C++ project templates that `All` exposes. Each
 * template's callback runs synchronously and is wrapped in `Task.FromResult`. It turns the
 * requested name into an identifier with `Identifier`, and builds CMakeLists.txt from the shared
 * head in `Lists` plus a template-specific body. It writes that file, the common .gitignore and
 * the starter sources through `Write`, and returns the path of one primary file in the
 * `ProjectTemplateResult`.
 */
using System.Text;
using System.Text.RegularExpressions;

using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

static partial class CppTemplates
{
    /// <summary>
    /// Used both as the section each template is filed under and as its badge text.
    /// </summary>
    const string Category = "C++";
    /// <summary>
    /// Feeds both the GoogleTest description and the download URL, so the two always name the same
    /// release.
    /// </summary>
    const string GoogleTestVersion = "1.17.0";

    /// <summary>
    /// Written unchanged into every generated project.
    /// </summary>
    const string GitIgnore = """
        # CMake's build folders, Visual Studio's, and clangd's index.
        build/
        out/
        .vs/
        .cache/
        """;

    /// <summary>The project templates the plugin offers, each sectioned under "C++".</summary>
    public static IEnumerable<ProjectTemplate> All() =>
    [
        new ProjectTemplate("cpp.console", "Console Application", Category,
            (request, _, _) => Task.FromResult(CreateConsole(request)))
        {
            Description = "A program that runs in a terminal, built with CMake",
            Icon = ProjectTemplateIcon.Console,
            Badge = Category,
            DefaultName = "ConsoleApplication",
            Order = 0,
        },
        new ProjectTemplate("cpp.staticLibrary", "Static Library", Category,
            (request, _, _) => Task.FromResult(CreateLibrary(request, shared: false)))
        {
            Description = "A library linked into the programs that use it, with its public header, built with CMake",
            Icon = ProjectTemplateIcon.Library,
            Badge = Category,
            DefaultName = "StaticLibrary",
            Order = 10,
        },
        new ProjectTemplate("cpp.sharedLibrary", "Shared Library", Category,
            (request, _, _) => Task.FromResult(CreateLibrary(request, shared: true)))
        {
            // The export macro it mentions comes from `generate_export_header` in `CreateLibrary`,
            // which is used only when `shared` is true.
            Description = "A shared library (a DLL on Windows) with its public header and export macro, built with CMake",
            Icon = ProjectTemplateIcon.Library,
            Badge = Category,
            DefaultName = "SharedLibrary",
            Order = 20,
        },
        new ProjectTemplate("cpp.googleTest", "GoogleTest Project", Category,
            (request, _, _) => Task.FromResult(CreateGoogleTest(request)))
        {
            // The version is concatenated from the constant, so changing `GoogleTestVersion`
            // updates this text and the fetched archive together.
            Description = "Tests with GoogleTest " + GoogleTestVersion + " (fetched when CMake configures), for Test Explorer",
            Icon = ProjectTemplateIcon.Test,
            Badge = Category,
            DefaultName = "GoogleTestProject",
            Order = 30,
        },
    ];

    /// <summary>C++ target/namespace names cannot start with a digit or carry dots.</summary>
    internal static string Identifier(string name)
    {
        // Replaces each character outside ASCII letters, digits and underscore with one
        // underscore, so "my.app-2" becomes "my_app_2" and non-ASCII letters are replaced too.
        var identifier = NotIdentifier().Replace(name, "_");

        // After the replacement only ASCII digits can remain, so "3d" becomes "_3d", and an empty
        // name becomes "_".
        return identifier.Length == 0 || char.IsDigit(identifier[0]) ? "_" + identifier : identifier;
    }

    /// <summary>The shared head of every CMakeLists.txt: the version, the project, and the language standard.</summary>
    static string Lists(string name, string body) => $$"""
        cmake_minimum_required(VERSION 3.20)
        project({{name}} VERSION 0.1.0 LANGUAGES CXX)

        set(CMAKE_CXX_STANDARD 20)
        set(CMAKE_CXX_STANDARD_REQUIRED ON)

        {{body}}
        """;

    /// <summary>
    /// Writes a single executable whose CMake target has the sanitized name and is built from
    /// src/main.cpp.
    /// </summary>
    internal static ProjectTemplateResult CreateConsole(ProjectTemplateRequest request)
    {
        var name = Identifier(request.Name);
        var directory = request.ProjectDirectory;

        Write(directory, "CMakeLists.txt", Lists(name, $"add_executable({name} src/main.cpp)"));
        Write(directory, ".gitignore", GitIgnore);
        // main.cpp is the primary file returned; the program greets its first command-line
        // argument, or "World" when none is given.
        var primary = Write(directory, Path.Combine("src", "main.cpp"), """
            #include <iostream>
            #include <string_view>

            int main(int argc, char* argv[])
            {
                std::string_view name = argc > 1 ? argv[1] : "World";
                std::cout << "Hello, " << name << "!\n";
                return 0;
            }
            """);
        return new ProjectTemplateResult(true, primary);
    }

    /// <summary>
    /// A static or shared library with its public header, built with CMake; the shared one
    /// also gets a generated export header on the public include path.
    /// </summary>
    internal static ProjectTemplateResult CreateLibrary(ProjectTemplateRequest request, bool shared)
    {
        var name = Identifier(request.Name);
        var directory = request.ProjectDirectory;
        // For the shared case, `CXX_VISIBILITY_PRESET hidden` exports only symbols marked with the
        // generated macro. The binary-dir include path is needed because export.h is generated in
        // the build tree, not the source tree. Both variants add a `name::name` alias.
        var body = shared
            ? $$"""
                include(GenerateExportHeader)

                add_library({{name}} SHARED src/{{name}}.cpp include/{{name}}/{{name}}.h)
                add_library({{name}}::{{name}} ALIAS {{name}})
                generate_export_header({{name}} BASE_NAME {{name}} EXPORT_FILE_NAME include/{{name}}/export.h)
                set_target_properties({{name}} PROPERTIES CXX_VISIBILITY_PRESET hidden VISIBILITY_INLINES_HIDDEN ON)
                target_include_directories({{name}} PUBLIC
                    ${CMAKE_CURRENT_SOURCE_DIR}/include
                    ${CMAKE_CURRENT_BINARY_DIR}/include)
                """
            : $$"""
                add_library({{name}} STATIC src/{{name}}.cpp include/{{name}}/{{name}}.h)
                add_library({{name}}::{{name}} ALIAS {{name}})
                target_include_directories({{name}} PUBLIC ${CMAKE_CURRENT_SOURCE_DIR}/include)
                """;
        // `generate_export_header` with `BASE_NAME` names its macro after the uppercased base
        // name, so "mylib" gives "MYLIB_EXPORT ". The trailing space lets it sit directly before
        // the return type, and it is empty for the static library.
        var export = shared ? $"{name.ToUpperInvariant()}_EXPORT " : "";
        Write(directory, "CMakeLists.txt", Lists(name, body));
        Write(directory, ".gitignore", GitIgnore);
        // The public header is the primary file. For the shared library it also includes the
        // generated export.h, and for the static one that line stays blank.
        var primary = Write(directory, Path.Combine("include", name, name + ".h"), $$"""
            #pragma once

            #include <string>
            #include <string_view>
            {{(shared ? $"\n#include \"{name}/export.h\"\n" : "")}}
            namespace {{name}}
            {
                /// Returns a greeting for someone.
                {{export}}std::string greet(std::string_view name);
            }
            """);
        // The `name/name.h` include resolves through the public include directory declared in
        // CMakeLists.txt.
        Write(directory, Path.Combine("src", name + ".cpp"), $$"""
            #include "{{name}}/{{name}}.h"

            namespace {{name}}
            {
                std::string greet(std::string_view name)
                {
                    return "Hello, " + std::string(name) + "!";
                }
            }
            """);
        return new ProjectTemplateResult(true, primary);
    }

    /// <summary>
    /// Links the test executable to `GTest::gtest_main`, so no main function is written.
    /// `gtest_discover_tests` registers each TEST with CTest.
    /// </summary>
    internal static ProjectTemplateResult CreateGoogleTest(ProjectTemplateRequest request)
    {
        var name = Identifier(request.Name);
        var directory = request.ProjectDirectory;

        // GoogleTest is fetched when CMake configures, not on every build.
        Write(directory, "CMakeLists.txt", Lists(name, $$"""
            include(FetchContent)
            FetchContent_Declare(googletest
                URL https://github.com/google/googletest/archive/refs/tags/v{{GoogleTestVersion}}.zip
                DOWNLOAD_EXTRACT_TIMESTAMP TRUE)
            # Visual C++: the same runtime library as the tests.
            set(gtest_force_shared_crt ON CACHE BOOL "" FORCE)
            FetchContent_MakeAvailable(googletest)

            enable_testing()
            include(GoogleTest)

            add_executable({{name}} tests/CalculatorTests.cpp)
            target_include_directories({{name}} PRIVATE src)
            target_link_libraries({{name}} PRIVATE GTest::gtest_main)
            gtest_discover_tests({{name}})
            """));
        Write(directory, ".gitignore", GitIgnore);
        // Found by tests/CalculatorTests.cpp through the PRIVATE `src` include directory set in
        // CMakeLists.txt.
        Write(directory, Path.Combine("src", "Calculator.h"), """
            #pragma once

            /// What the tests test: replace it with your own code, or link your library instead.
            inline int add(int a, int b)
            {
                return a + b;
            }
            """);
        // This path must match the single source named in `add_executable` above, and it is the
        // file returned as primary.
        var primary = Write(directory, Path.Combine("tests", "CalculatorTests.cpp"), """
            #include <gtest/gtest.h>

            #include "Calculator.h"

            TEST(Calculator, AddsTwoNumbers)
            {
                EXPECT_EQ(add(2, 3), 5);
            }

            TEST(Calculator, AddsNegativeNumbers)
            {
                EXPECT_EQ(add(-2, -3), -5);
            }
            """);
        return new ProjectTemplateResult(true, primary);
    }

    /// <summary>Writes <paramref name="text"/> under <paramref name="directory"/>, one trailing newline.</summary>
    static string Write(string directory, string relative, string text)
    {
        // `relative` may contain subfolders, such as include/name/name.h.
        var path = Path.Combine(directory, relative);
        // Creates any missing parent folders, like src or include/name, before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Normalizes line endings to LF and collapses trailing newlines to exactly one, so
        // "a\r\nb\n\n" is written as "a\nb\n". The encoding writes UTF-8 without a byte-order
        // mark, and any existing file is overwritten.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n",
            new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Matches one character at a time, so each disallowed character becomes its own underscore.
    /// </summary>
    [GeneratedRegex(@"[^A-Za-z0-9_]")]
    private static partial Regex NotIdentifier();
}
