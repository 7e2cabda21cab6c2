/*
 * Lists the .NET SDK project templates and creates projects from them by running the dotnet
 * command line. All builds the list through the private Template factory, which turns a short
 * name, a Language and display details into a ProjectTemplate whose id, category and description
 * come from the language, and whose creation callback captures the short name and the resolved
 * main file name. Choosing a template runs CreateAsync, which calls dotnet new (creating a
 * solution first when the request has none) and returns the project file and main source file
 * paths. The blank solution template uses CreateBlankSolutionAsync instead.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>Project templates for the .NET SDK — thin shells over <c>dotnet new</c>, the way Visual Studio's
/// own templates read (what to run, what to call it), and each placed alongside the new project's solution.</summary>
internal static class DotNetTemplates
{
    /// <summary>
    /// Id of the Blank Solution template added at the end of All, kept as a public constant so
    /// other code can refer to that template.
    /// </summary>
    public const string BlankSolutionId = "dotnet.blankSolution";

    /// <summary>
    /// Ten C# templates come first, then five Visual Basic ones, then the desktop templates, then
    /// the blank solution last. That gives 16 templates off Windows and 30 on Windows.
    /// </summary>
    public static IEnumerable<ProjectTemplate> All()
    {
        var templates = new List<ProjectTemplate>
        {
            Template("console", "Console Application", CSharp, "", ProjectTemplateIcon.Console, "ConsoleApplication", "Program", 0, "A project for creating a command-line application"),
            Template("classlib", "Class Library", CSharp, "", ProjectTemplateIcon.Library, "ClassLibrary", "Class1", 10, "A project for creating a C# class library (.dll)"),
            Template("web", "ASP.NET Core Empty", CSharp, "/Web", ProjectTemplateIcon.Web, "WebApplication", "Program", 0, "An empty ASP.NET Core web application, ready to add endpoints to"),
            Template("webapi", "ASP.NET Core Web API", CSharp, "/Web", ProjectTemplateIcon.Web, "WebApplication", "Program", 10, "An ASP.NET Core HTTP API with an example endpoint and OpenAPI"),
            Template("mvc", "ASP.NET Core Web App (Model-View-Controller)", CSharp, "/Web", ProjectTemplateIcon.Web, "WebApplication", "Program", 20, "An ASP.NET Core web application with controllers and Razor views"),
            Template("webapp", "ASP.NET Core Web App (Razor Pages)", CSharp, "/Web", ProjectTemplateIcon.Web, "WebApplication", "Program", 30, "An ASP.NET Core web application of Razor Pages"),
            Template("blazor", "Blazor Web App", CSharp, "/Web", ProjectTemplateIcon.Web, "BlazorApp", "Program", 40, "A web application of Blazor components, rendered on the server"),
            Template("xunit", "xUnit Test Project", CSharp, "/Test", ProjectTemplateIcon.Test, "TestProject", "UnitTest1", 0, "A project of xUnit tests, which Test Explorer runs"),
            Template("mstest", "MSTest Test Project", CSharp, "/Test", ProjectTemplateIcon.Test, "TestProject", "Test1", 10, "A project of MSTest tests, which Test Explorer runs"),
            Template("nunit", "NUnit Test Project", CSharp, "/Test", ProjectTemplateIcon.Test, "TestProject", "UnitTest1", 20, "A project of NUnit tests, which Test Explorer runs"),

            Template("console", "Console Application", VisualBasic, "", ProjectTemplateIcon.Console, "ConsoleApplication", "Program", 0, "A project for creating a command-line application"),
            Template("classlib", "Class Library", VisualBasic, "", ProjectTemplateIcon.Library, "ClassLibrary", "Class1", 10, "A project for creating a Visual Basic class library (.dll)"),
            Template("xunit", "xUnit Test Project", VisualBasic, "/Test", ProjectTemplateIcon.Test, "TestProject", "UnitTest1", 0, "A project of xUnit tests, which Test Explorer runs"),
            Template("mstest", "MSTest Test Project", VisualBasic, "/Test", ProjectTemplateIcon.Test, "TestProject", "Test1", 10, "A project of MSTest tests, which Test Explorer runs"),
            Template("nunit", "NUnit Test Project", VisualBasic, "/Test", ProjectTemplateIcon.Test, "TestProject", "UnitTest1", 20, "A project of NUnit tests, which Test Explorer runs")
        };

        // The desktop templates only build on Windows, and aren't offered anywhere else.
        templates.AddRange(WindowsDesktop(OperatingSystem.IsWindows()));

        // Unlike the Template-built entries, this one sets no Badge, Order or UsesSolution, and
        // its category is the plain "Other".
        templates.Add(new ProjectTemplate(
            BlankSolutionId,
            "Blank Solution",
            "Other",
            CreateBlankSolutionAsync)
        {
            Description = "An empty solution, in a folder of its name (dotnet new sln)",
            Icon = ProjectTemplateIcon.Solution,
            DefaultName = "Solution"
        });
        return templates;
    }

    // A source language: the sort of project it offers and which extension its project file and source files take.
    internal sealed record Language(string Category, string Badge, string Name, string ProjectExtension, string SourceExtension);

    /// <summary>
    /// Name "C#" is what gets passed to dotnet new --language. The Badge is never part of a C# id,
    /// because C# ids skip the language segment.
    /// </summary>
    internal static readonly Language CSharp = new("C#", "C#", "C#", ".csproj", ".cs");

    /// <summary>
    /// Badge "VB" in lower case gives ids like "dotnet.vb.console". Name "VB" is the value given to
    /// --language.
    /// </summary>
    internal static readonly Language VisualBasic = new("Visual Basic", "VB", "VB", ".vbproj", ".vb");

    // The Windows Forms and WPF templates, in both languages, offered only on Windows.
    internal static IEnumerable<ProjectTemplate> WindowsDesktop(bool windows)
    {
        // This is an iterator, so the check runs only when the sequence is enumerated. All's
        // AddRange enumerates it at once, so the check happens there.
        if (!windows)
        {
            yield break;
        }

        foreach (var language in new[] { CSharp, VisualBasic })
        {
            // The noun is used only in the two class library descriptions. The other descriptions
            // read the same in both languages.
            var noun = language == CSharp ? "C#" : "Visual Basic";
            yield return Template("winforms", "Windows Forms App", language, "/Windows Desktop", ProjectTemplateIcon.Application, "WinFormsApp", "Form1", 0, "A Windows desktop application with a form");
            yield return Template("winformslib", "Windows Forms Class Library", language, "/Windows Desktop", ProjectTemplateIcon.Library, "WinFormsLibrary", "Class1", 10, $"A {noun} class library (.dll) for Windows Forms applications");
            yield return Template("winformscontrollib", "Windows Forms Control Library", language, "/Windows Desktop", ProjectTemplateIcon.Library, "WinFormsControlLibrary", "UserControl1", 20, "A library of controls (user controls) for Windows Forms applications");
            // "MainWindow.xaml" already has an extension, so MainFile keeps it as is instead of
            // adding .cs or .vb.
            yield return Template("wpf", "WPF Application", language, "/Windows Desktop", ProjectTemplateIcon.Application, "WpfApp", "MainWindow.xaml", 30, "A Windows desktop application with a window in XAML (Windows Presentation Foundation)");
            yield return Template("wpflib", "WPF Class Library", language, "/Windows Desktop", ProjectTemplateIcon.Library, "WpfLibrary", "Class1", 40, $"A {noun} class library (.dll) for WPF applications");
            yield return Template("wpfusercontrollib", "WPF User Control Library", language, "/Windows Desktop", ProjectTemplateIcon.Library, "WpfControlLibrary", "UserControl1.xaml", 50, "A library of user controls, each a XAML file and its code, for WPF applications");
            yield return Template("wpfcustomcontrollib", "WPF Custom Control Library", language, "/Windows Desktop", ProjectTemplateIcon.Library, "WpfCustomControlLibrary", "CustomControl1", 60, "A library of custom controls, styled in Themes/Generic.xaml, for WPF applications");
        }
    }

    // Runs 'dotnet new sln' in a new folder of the solution's name; there is no source file to open.
    internal static async Task<ProjectTemplateResult> CreateBlankSolutionAsync(ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        // The folder is created first because it is both the output folder and the working
        // directory of the dotnet process.
        Directory.CreateDirectory(request.ProjectDirectory);
        var result = await ProcessRunner.RunAsync("dotnet", new[] { "new", "sln", "--name", request.Name, "--output", request.ProjectDirectory }, request.ProjectDirectory, output, cancellationToken);
        // A result of -1 gets the missing-SDK message. Any other non-zero exit code just fails
        // without an extra line in the output pane.
        if (result == -1)
        {
            output.WriteLine("The .NET SDK wasn't found: install it from https://dot.net and try again.");
        }

        // No source file is passed, so on success the result gives no main file path.
        return new ProjectTemplateResult(result == 0);
    }

    // A C# mobile template: a library when its short name ends in "lib", an application otherwise.
    internal static ProjectTemplate Mobile(string shortName, string name, string defaultName, string mainFile, int order, string description) =>
        Template(shortName, name, CSharp, "/Mobile",
            shortName.EndsWith("lib", StringComparison.Ordinal) ? ProjectTemplateIcon.Library : ProjectTemplateIcon.Application,
            defaultName, mainFile, order, description);

    /// <summary>
    /// The id, category and description all depend on the language. For example, "xunit" with
    /// VisualBasic and "/Test" gives id "dotnet.vb.xunit" and category "Visual Basic/Test", while
    /// "console" with CSharp and "" gives "dotnet.console" and "C#". MainFile runs inside the
    /// lambda, so the file name is resolved each time a project is created.
    /// </summary>
    private static ProjectTemplate Template(string shortName, string name, Language language, string subcategory, ProjectTemplateIcon icon, string defaultName, string mainFile, int order, string description) => new(
        language == CSharp ? $"dotnet.{shortName}" : $"dotnet.{language.Badge.ToLowerInvariant()}.{shortName}",
        name,
        $"{language.Category}{subcategory}",
        (request, output, token) =>
                CreateAsync(shortName, MainFile(mainFile, language), request, output, token, language))
    {
        // For example, VB console gets " (dotnet new console --language VB)" appended, while C#
        // gets no --language part.
        Description = $"{description} (dotnet new {shortName}{(language == CSharp ? "" : $" --language {language.Name}")})",
        Icon = icon,
        Badge = language.Badge,
        DefaultName = defaultName,
        UsesSolution = true,
        Order = order
    };

    // The source file's name — a bare stem takes the language's own extension (Program becomes Program.cs or Program.vb),
    // while a name with an extension (MainWindow.xaml) keeps it.
    internal static string MainFile(string name, Language language) =>
        Path.HasExtension(name) ? name : name + language.SourceExtension;

    // Runs 'dotnet new' in the new project's folder, with its name and the language, then points the IDE at its main source file.
    internal static async Task<ProjectTemplateResult> CreateAsync(string shortName, string mainFile, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken, Language? language = null)
    {
        // Callers that pass no language get C#, matching the ids and descriptions that Template
        // builds for C#.
        language ??= CSharp;
        // Each command runs with the solution directory as its working directory. It counts as
        // success only when the exit code is 0, so the caller can stop at the first failure.
        async Task<bool> Dotnet(params string[] arguments)
        {
            var result = await ProcessRunner.RunAsync("dotnet", arguments, request.SolutionDirectory, output, cancellationToken);
            if (result == -1)
            {
                output.WriteLine("The .NET SDK wasn't found: install it from https://dot.net and try again.");
            }

            return result == 0;
        }

        // With a solution folder to build, 'dotnet new' leaves the project out of its solution: add one named for it.
        var projectFile = Path.Combine(request.ProjectDirectory, $"{request.Name}{language.ProjectExtension}");
        // The project file path assumes dotnet new names the project file after --name. Neither
        // this path nor the source file path is checked to exist before being returned.
        var sourceFile = Path.Combine(request.ProjectDirectory, mainFile);
        if (request.SolutionFile is null)
        {
            // Without a separate solution name, the solution takes the project's name. For
            // example, a project "Shop" gives a solution file named "Shop.sln…".
            var solutionName = request.SolutionName ?? request.Name;
            if (!await Dotnet("new", "sln", "--name", solutionName, "--output", request.SolutionDirectory))
            {
                return new ProjectTemplateResult(false);
            }

            // The solution is made first, so if that fails no project is created. The project must
            // exist before it can be added to the solution below.
            if (!await Dotnet("new", shortName, "--name", request.Name, "--output", request.ProjectDirectory, "--language", language.Name))
            {
                return new ProjectTemplateResult(false);
            }

            // The trailing wildcard matches both "Shop.sln" and "Shop.slnx", so this works
            // whichever solution format dotnet new wrote. If several files match, the first one
            // enumerated is used.
            var solution = Directory.EnumerateFiles(request.SolutionDirectory, $"{solutionName}.sln*").FirstOrDefault();
            // If no matching solution file is found, the add step is skipped and creation still
            // reports success.
            if (solution is not null && !await Dotnet("sln", solution, "add", projectFile))
            {
                return new ProjectTemplateResult(false);
            }
        }
        else if (!await Dotnet("new", shortName, "--name", request.Name, "--output", request.ProjectDirectory, "--language", language.Name))
        {
            return new ProjectTemplateResult(false);
        }

        // The source file goes back as the file to open, and the project file is returned
        // alongside it.
        return new ProjectTemplateResult(true, sourceFile) { ProjectFile = projectFile };
    }
}
