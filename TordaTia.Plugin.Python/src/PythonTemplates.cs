/*
 * Sets up new Python projects on disk: All exposes two templates whose callbacks write a
 * pyproject.toml, starter sources and a .gitignore into the requested directory, then create a
 * .venv with the configured Python. Files are always written first, so a failed environment step
 * leaves them in place and reports failure with no file to open. The library path also tries an
 * editable install with its test extra; failure there is only reported, and the result still
 * counts as success. Project names pass through DistributionName for pyproject and PackageName for
 * import paths.
 */
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Python;

/// <summary>
/// The Python templates: a script and an installable package, each in its own .venv so libraries
/// can be installed without touching the system Python.
/// </summary>
internal static class PythonTemplates
{
    private const string Category = "Python";

    /// <summary>
    /// Each callback reads environments.Configured when the template runs, not when the list is
    /// built. Order 0 and 10 keep the application ahead of the library.
    /// </summary>
    public static IEnumerable<ProjectTemplate> All(PythonEnvironments environments) =>
    [
        new("python.application", "Python Application", Category,
            (request, output, cancellationToken) => CreateApplicationAsync(environments.Configured, request, output, cancellationToken))
        {
            Description = "A Python program with a pyproject.toml and its own virtual environment (.venv)",
            Icon = default, Badge = "py", DefaultName = "PythonApplication", Order = 0,
        },

        new("python.library", "Python Library", Category,
            (request, output, cancellationToken) => CreateLibraryAsync(environments.Configured, request, output, cancellationToken))
        {
            Description = "An installable package in src/ with pytest tests, set up in its own virtual environment (.venv)",
            Icon = ProjectTemplateIcon.Library, Badge = "py", DefaultName = "PythonLibrary", Order = 10,
        },
    ];

    internal static async Task<ProjectTemplateResult> CreateApplicationAsync(
        string python, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        var directory = request.ProjectDirectory;

        Write(directory, "pyproject.toml", $"""
            [project]
            name = "{DistributionName(request.Name)}"
            version = "0.1.0"
            requires-python = ">=3.10"
            dependencies = []
            """);

        Write(directory, "main.py", """
            def main() -> None:
                print("Hello, World!")


            if __name__ == "__main__":
                main()
            """);

        Write(directory, ".gitignore", ".venv/\n__pycache__/\n");

        // A false result carries a null path, and the files just written stay on disk.
        if (!await CreateEnvironmentAsync(python, directory, output, cancellationToken))
            return new ProjectTemplateResult(false, null);

        return new ProjectTemplateResult(true, Path.Combine(directory, "main.py"));
    }

    internal static async Task<ProjectTemplateResult> CreateLibraryAsync(
        string python, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        var directory = request.ProjectDirectory;
        // One value names the src folder, the test file and the import in that test, so all three
        // stay in step.
        var package = PackageName(request.Name);

        Write(directory, "pyproject.toml", $"""
            [build-system]
            requires = ["setuptools>=61"]
            build-backend = "setuptools.build_meta"

            [project]
            name = "{DistributionName(request.Name)}"
            version = "0.1.0"
            requires-python = ">=3.10"
            dependencies = []

            [project.optional-dependencies]
            test = ["pytest"]

            [tool.pytest.ini_options]
            testpaths = ["tests"]
            """);

        // Path.Combine with "src" and the package gives the src layout, which the editable install
        // below makes importable.
        Write(directory, Path.Combine("src", package, "__init__.py"), """
            def add(a: int, b: int) -> int:
                return a + b
            """);

        Write(directory, Path.Combine("tests", "test_" + package + ".py"), $"""
            from {package} import add


            def test_add() -> None:
                assert add(2, 3) == 5
            """);

        Write(directory, ".gitignore", ".venv/\n__pycache__/\n*.egg-info/\n");

        if (!await CreateEnvironmentAsync(python, directory, output, cancellationToken))
            return new ProjectTemplateResult(false, null);

        // Install the package (and pytest) for running the tests—pip lives in the venv. If that
        // fails, the project is still there; say how to finish off.
        var venv = PythonEnvironments.ReadVirtualEnvironment(Path.Combine(directory, ".venv"), directory)?.Path;
        // A null venv short-circuits the && so pip never runs, and only exit code 0 counts as
        // installed.
        var installed = venv is not null &&
                         await ProcessRunner.RunAsync(venv, ["-m", "pip", "install", "--editable", ".[test]"],
                             directory, output, cancellationToken) == 0;
        if (!installed)
            output.WriteLine("Installing the package and pytest didn't finish; run this in the folder later: .venv python -m pip install --editable .[test]");

        // Success is returned even when the install failed; the message above tells how to finish
        // it.
        return new ProjectTemplateResult(true, Path.Combine(directory, "src", package, "__init__.py"));
    }

    /// <summary>Creates the project's own virtual environment (<c>.venv</c>) with its own Python—
    /// the whole point of the template, so libraries can be installed without touching the
    /// system's Python.</summary>
    private static async Task<bool> CreateEnvironmentAsync(
        string python, string directory, IOutputPane output, CancellationToken cancellationToken)
    {
        // Running in the project directory makes the relative ".venv" land inside the project.
        var exit = await ProcessRunner.RunAsync(python, ["-m", "venv", ".venv"], directory, output, cancellationToken);
        if (exit == 0)
            return true;

        // An exit code of -1 gets the not-found message; any other nonzero code points at the
        // process output already written.
        output.WriteLine(exit == -1
            ? $"'{python}' wasn't found: install Python 3, or set it in Tools › Options › Python, and try again."
            : "Creating the virtual environment failed; see above.");
        return false;
    }

    // The lowercase, dash-separated name as it'd appear on an index (pyproject's `project.name`).
    internal static string DistributionName(string name)
    {
        // Runs of other characters collapse to one dash before trimming, e.g. "My App!" becomes
        // "my-app-" and then "my-app"; a name like "!!!" trims to empty and falls back to
        // "project".
        var dashed = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return dashed.Length > 0 ? dashed : "project";
    }

    // The importable name: lowercase, underscores, and not starting with a digit.
    internal static string PackageName(string name)
    {
        // Underscores survive the replacement but are trimmed from the ends, e.g. "2D Tools"
        // becomes "2d_tools", and the leading digit then gives "_2d_tools".
        var underscored = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9_]+", "_").Trim('_');
        if (underscored.Length == 0)
            return "package";
        return char.IsDigit(underscored[0]) ? "_" + underscored : underscored;
    }

    private static void Write(string directory, string relative, string text)
    {
        var path = Path.Combine(directory, relative);
        // The combined path always has a parent, and creating it first supplies the src/package
        // and tests folders.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Line endings become LF and trailing newlines collapse to exactly one, since raw string
        // literals end without one; the encoding writes UTF-8 without a byte-order mark.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(false));
    }
}
