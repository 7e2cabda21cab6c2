/*
 * Defines the Node.js project templates and the code that creates each project on disk. All
 * returns one ProjectTemplate per kind, and each wraps a creator. Some creators write every file
 * themselves (plain Node, TypeScript, Vitest library); the rest run a pinned external generator
 * through npx (Angular, Vite's React template, Ionic) and then adjust its result with npm. Every
 * creator reports progress and problems to the output pane. Each returns a ProjectTemplateResult
 * that is false when creation cannot go on and otherwise carries the path of a main source file.
 * Shared helpers turn the requested name into npm, Angular and Android-style identifiers, and
 * write files with LF line endings and no BOM.
 */
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

internal static partial class NodeTemplates
{
    /// <summary>
    /// Caret ranges for npm: "^7.0.2" accepts any 7.x release at or above 7.0.2. TypeScript goes
    /// into two package.json files. Vitest goes into the library's package.json and into the React
    /// install command.
    /// </summary>
    private const string TypeScript = "^7.0.2";
    private const string Vitest = "^5.0.5";

    // The Angular CLI version that npx downloads to run ng new.
    internal const string AngularCli = "22.2.3";

    // The create-vite version that npx downloads to make the React project.
    internal const string CreateVite = "9.3.1";

    // The Ionic CLI version that npx downloads to run ionic start.
    internal const string IonicCli = "7.2.1";

    /// <summary>
    /// These three ranges are used only by the React creator, which installs them with npm install
    /// --save-dev.
    /// </summary>
    private const string Jsdom = "^30.1.3";
    private const string TestingLibraryReact = "^16.3.3";
    private const string JestDom = "^7.0.1";

    /// <summary>
    /// The versions argument is captured by each lambda, so every creator looks up npm and npx for
    /// versions.Current when it runs, not when the list is built. The plain Node creator is
    /// synchronous, so it is wrapped in Task.FromResult and ignores the cancellation token.
    /// </summary>
    public static IEnumerable<ProjectTemplate> All(NodeVersions versions) =>
    [
        new("node.application", "Node.js Application", "JavaScript",
            (request, output, _) => Task.FromResult(CreateApplication(request, output)))
        {
            Description = "A Node.js program (ES modules) with a test for Node's own runner (node --test)",
            Icon = ProjectTemplateIcon.Application,
            Badge = "JS",
            DefaultName = "NodeApplication",
            Order = 0
        },
        new("node.typescript", "TypeScript Application", "TypeScript",
            (request, output, cancellationToken) =>
                CreateTypeScriptApplicationAsync(versions, request, output, cancellationToken))
        {
            Description = "A Node.js program in TypeScript, compiled with tsc into dist/",
            Icon = ProjectTemplateIcon.Application,
            Badge = "TS",
            DefaultName = "TypeScriptApplication",
            Order = 0
        },
        new("node.vitest", "Vitest Library", "TypeScript",
            (request, output, cancellationToken) =>
                CreateVitestLibraryAsync(versions, request, output, cancellationToken))
        {
            Description = "A TypeScript library with Vitest tests, which Test Explorer runs",
            Icon = ProjectTemplateIcon.Library,
            Badge = "TS",
            DefaultName = "Library",
            Order = 10
        },
        new("node.angular", "Angular Application", "TypeScript",
            (request, output, cancellationToken) =>
                CreateAngularApplicationAsync(versions, request, output, cancellationToken))
        {
            Description = "An Angular web application from Angular's own generator (ng new, Angular CLI " + AngularCli +
                          "), with Vitest tests",
            Icon = ProjectTemplateIcon.Web,
            Badge = "TS",
            DefaultName = "AngularApplication",
            Order = 20
        },
        new("node.react", "React Application", "TypeScript",
            (request, output, cancellationToken) =>
                CreateReactApplicationAsync(versions, request, output, cancellationToken))
        {
            Description = "A React web application from Vite's own template (create-vite " + CreateVite +
                          ", React and TypeScript), with a Vitest test",
            Icon = ProjectTemplateIcon.Web,
            Badge = "TS",
            DefaultName = "ReactApplication",
            Order = 30
        },
        new("node.ionic-angular", "Ionic Angular App", "TypeScript",
            (request, output, cancellationToken) =>
                CreateIonicApplicationAsync(versions, request, IonicType.Angular, output, cancellationToken))
        {
            Description = "A mobile app with Ionic and Angular (standalone components), from Ionic's own starter " +
                          "(Ionic CLI " + IonicCli + "), with Capacitor and Vitest tests",
            Icon = ProjectTemplateIcon.Web,
            Badge = "TS",
            DefaultName = "IonicAngularApp",
            Order = 40
        },
        new("node.ionic-react", "Ionic React App", "TypeScript",
            (request, output, cancellationToken) =>
                CreateIonicApplicationAsync(versions, request, IonicType.React, output, cancellationToken))
        {
            Description = "A mobile app with Ionic and React, from Ionic's own starter (Ionic CLI " + IonicCli +
                          "), with Capacitor and a Vitest test",
            Icon = ProjectTemplateIcon.Web,
            Badge = "TS",
            DefaultName = "IonicReactApp",
            Order = 50
        },
    ];

    /// <summary>
    /// Picks the --type passed to ionic start, whether the test script is rewritten, and which file
    /// path is returned.
    /// </summary>
    internal enum IonicType { Angular, React }

    internal static async Task<ProjectTemplateResult> CreateIonicApplicationAsync(
        NodeVersions versions, ProjectTemplateRequest request, IonicType type, IOutputPane output,
        CancellationToken cancellationToken)
    {
        var npx = NodeTools.Find("npx", versions.Current);
        // Both tools are needed: npx runs the Ionic CLI and npm edits package.json afterwards. If
        // either is missing, creation stops before any folder is touched.
        if (npx is null || NodeTools.Find("npm", versions.Current) is not { } npm)
        {
            output.WriteLine("npm wasn't found, so Ionic's generator can't run. " + NodeTools.InstallHint("npm"));
            return new ProjectTemplateResult(false);
        }

        var directory = request.ProjectDirectory;
        // The parent folder is the working directory for ionic start; the project folder's own
        // name goes in as --project-id.
        var parent = Path.GetDirectoryName(directory)!;
        Directory.CreateDirectory(parent);
        if (Directory.Exists(directory))
        {
            // A non-empty folder stops creation so nothing already in it is overwritten.
            if (Directory.EnumerateFileSystemEntries(directory).Any())
            {
                output.WriteLine(directory + " isn't empty, and Ionic's generator only makes a new folder.");
                return new ProjectTemplateResult(false);
            }
            // The non-recursive delete only has to remove an empty folder, which the check above
            // guarantees.
            Directory.Delete(directory);
        }

        // Ionic gets a config directory of its own, with telemetry off and npm as its client.
        var config = Path.Combine(Path.GetTempPath(), "tordatia-ionic-" + Guid.NewGuid().ToString("N"));
        // The "N" format gives a 32-hex-digit name without dashes, so each run gets its own folder
        // under the temp path.
        Directory.CreateDirectory(config);
        File.WriteAllText(Path.Combine(config, "config.json"), "{ \"telemetry\": false, \"npmClient\": \"npm\" }");
        // The finally block removes the temporary config folder whether ionic start succeeds,
        // returns a failure code, or throws (for example on cancellation).
        try
        {
            output.WriteLine("Ionic's generator downloads the CLI and installs the packages, which takes a few minutes.");
            // The Ionic config folder is passed through the environment. NG_CLI_ANALYTICS matters
            // for the Angular flavour, and CYPRESS_INSTALL_BINARY=0 skips downloading the Cypress
            // binary during install.
            var environment = NodeTools.Environment(versions.Current, new Dictionary<string, string>
            {
                ["IONIC_CONFIG_DIRECTORY"] = config,
                ["NG_CLI_ANALYTICS"] = "false",
                ["CYPRESS_INSTALL_BINARY"] = "0"
            })!;
            // "--yes" lets npx fetch the pinned CLI without asking, and "--no-interactive" keeps
            // ionic start from prompting. Prompts would otherwise stall the run, since nothing
            // answers them.
            string[] start =
            [
                "--yes", "@ionic/cli@" + IonicCli, "start", request.Name, "blank",
                "--type=" + (type == IonicType.Angular ? "angular-standalone" : "react"),
                "--capacitor", "--no-git", "--no-interactive",
                "--project-id=" + Path.GetFileName(directory),
                "--package-id=" + IonicPackageId(request.Name)
            ];
            // Any non-zero exit code counts as failure; the temporary config is still removed by
            // the finally block.
            if (await ProcessRunner.RunAsync(npx, start, parent, environment, output, cancellationToken) != 0)
            {
                output.WriteLine("ionic start didn't finish; see its output above.");
                return new ProjectTemplateResult(false);
            }

            // The default test script runs Cypress (which needs a server and a browser); Vitest is the test that runs without either.
            List<string> edits = ["name=" + PackageName(request.Name)];
            // Only the React flavour gets its test script replaced; the Angular flavour keeps the
            // script the starter wrote.
            if (type == IonicType.React) edits.Add("scripts.test=vitest run");
            // One npm pkg set call applies all edits, for example name=my-app for "My App". A
            // failure here is only reported: the method still returns success, because the
            // generated project exists.
            if (await ProcessRunner.RunAsync(npm, ["pkg", "set", .. edits], directory, environment, output, cancellationToken) != 0)
                output.WriteLine("npm couldn't update package.json; the project is otherwise ready.");
        }
        finally
        {
            // Only IOException is caught, so the temp folder can stay behind; any other exception
            // from the delete propagates.
            try { Directory.Delete(config, true); } catch (IOException) { /* still in use; it stays behind. */ }
        }

        // The returned path depends on the flavour's starter layout and is joined onto the project
        // folder.
        var entry = type == IonicType.Angular
            ? Path.Combine("src", "app", "home", "home.page.ts")
            : Path.Combine("src", "pages", "Home.tsx");
        return new ProjectTemplateResult(true, Path.Combine(directory, entry));
    }

    // An Android application id: com.example. and the name's letters and digits, starting with a letter.
    internal static string IonicPackageId(string name)
    {
        // "My Cool-App 2" lowercases and keeps only ASCII letters and digits, giving "mycoolapp2"
        // and so "com.example.mycoolapp2". "2048 Game" gives "2048game", which starts with a digit
        // and becomes "com.example.app2048game". A name with no ASCII letters or digits gives
        // "com.example.app". Non-ASCII letters such as "é" are dropped.
        var word = new string(name.ToLowerInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        return "com.example." + (word.Length > 0 && char.IsAsciiLetter(word[0]) ? word : "app" + word);
    }

    internal static async Task<ProjectTemplateResult> CreateReactApplicationAsync(
        NodeVersions versions, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        var npx = NodeTools.Find("npx", versions.Current);
        var npm = NodeTools.Find("npm", versions.Current);
        // npx runs create-vite and npm adds the test tooling afterwards, so both must be found
        // before anything is created.
        if (npx is null || npm is null)
        {
            output.WriteLine("npm wasn't found, so Vite's generator can't run. " + NodeTools.InstallHint("npm"));
            return new ProjectTemplateResult(false);
        }

        var directory = request.ProjectDirectory;
        // Only the parent is created; create-vite runs there and is given the last path segment as
        // the new folder's name.
        Directory.CreateDirectory(Path.GetDirectoryName(directory)!);
        var environment = NodeTools.Environment(versions.Current);
        string[] create =
        [
            "--yes", "create-vite@" + CreateVite, Path.GetFileName(directory),
            "--template", "react-ts", "--no-interactive", "--no-immediate"
        ];
        // A non-zero exit stops creation before any test files are written into a folder that may
        // be incomplete.
        if (await ProcessRunner.RunAsync(npx, create, Path.GetDirectoryName(directory)!, environment,
                output, cancellationToken) != 0)
        {
            output.WriteLine("create-vite didn't finish; see its output above.");
            return new ProjectTemplateResult(false);
        }

        // Vitest reuses the app's Vite config and adds a simulated browser (jsdom) and a setup file.
        Write(directory, "vitest.config.ts", """
            import { defineConfig, mergeConfig } from 'vitest/config'
            import viteConfig from './vite.config'

            // Vitest runs the tests with the app's Vite config, in a simulated browser (jsdom).
            export default mergeConfig(
              viteConfig,
              defineConfig({
                test: {
                  environment: 'jsdom',
                  setupFiles: ['./src/setupTests.ts'],
                },
              }),
            )
            """);
        // This path must match setupFiles in vitest.config.ts; renaming one means changing the
        // other.
        Write(directory, Path.Combine("src", "setupTests.ts"), """
            import '@testing-library/jest-dom/vitest'
            import { cleanup } from '@testing-library/react'
            import { afterEach } from 'vitest'

            // Each test starts from an empty page.
            afterEach(() => cleanup())
            """);
        // The assertions rely on the "Get started" heading and the "count is" button text in the
        // App that create-vite generates.
        Write(directory, Path.Combine("src", "App.test.tsx"), """
            import { fireEvent, render, screen } from '@testing-library/react'
            import { describe, expect, it } from 'vitest'
            import App from './App'

            describe('App', () => {
              it('shows the heading', () => {
                render(<App />)
                expect(screen.getByRole('heading', { name: 'Get started' })).toBeInTheDocument()
              })

              it('counts clicks', () => {
                render(<App />)
                const button = screen.getByRole('button', { name: /count is/i })
                fireEvent.click(button)
                expect(button).toHaveTextContent('Count is 1')
              })
            })
            """);

        // npm test runs Vitest; then the test packages are installed.
        var failed = await ProcessRunner.RunAsync(npm, ["pkg", "set", "scripts.test=vitest run"], directory,
            environment, output, cancellationToken) != 0;
        // The install runs only if the script edit succeeded; either failure leads to the single
        // message below.
        if (!failed)
        {
            failed = await ProcessRunner.RunAsync(npm, [
                "install", "--save-dev", "vitest@" + Vitest, "jsdom@" + Jsdom,
                "@testing-library/react@" + TestingLibraryReact, "@testing-library/jest-dom@" + JestDom
            ], directory, environment, output, cancellationToken) != 0;
        }
        if (failed) output.WriteLine("npm didn't finish; use Tools › Node.js › Install Dependencies once the folder is open.");

        // Success is returned even when npm failed, since the generated app and the test files are
        // on disk.
        return new ProjectTemplateResult(true, Path.Combine(directory, "src", "App.tsx"));
    }

    internal static async Task<ProjectTemplateResult> CreateAngularApplicationAsync(
        NodeVersions versions, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        // Only npx is checked here: ng new installs the packages itself, and no npm step follows.
        var npx = NodeTools.Find("npx", versions.Current);
        if (npx is null)
        {
            output.WriteLine("npx wasn't found, so Angular's generator can't run. " + NodeTools.InstallHint("npx"));
            return new ProjectTemplateResult(false);
        }

        var directory = request.ProjectDirectory;
        Directory.CreateDirectory(Path.GetDirectoryName(directory)!);
        output.WriteLine("Angular's generator downloads the CLI and installs the packages, which takes a minute or two.");
        // Angular's analytics prompt is turned off.
        var environment = NodeTools.Environment(versions.Current,
            new Dictionary<string, string> { ["NG_CLI_ANALYTICS"] = "false" });
        // AngularName supplies the project name, while --directory keeps the folder name the
        // request asked for. "--defaults" accepts the generator's remaining answers so it does not
        // prompt.
        string[] arguments =
        [
            "--yes", "@angular/cli@" + AngularCli, "new", AngularName(request.Name),
            "--directory=" + Path.GetFileName(request.ProjectDirectory),
            "--defaults", "--skip-git", "--ssr=false", "--style=css", "--ai-config=none"
        ];
        if (await ProcessRunner.RunAsync(npx, arguments, Path.GetDirectoryName(directory)!, environment,
                output, cancellationToken) != 0)
        {
            output.WriteLine("ng new didn't finish; see its output above.");
            return new ProjectTemplateResult(false);
        }

        // The result path is built from request.ProjectDirectory, the same folder passed as
        // --directory.
        return new ProjectTemplateResult(true, Path.Combine(request.ProjectDirectory, "src", "app", "app.ts"));
    }

    // An Angular project name: dashes between words, starting with a letter and without two in a row.
    internal static string AngularName(string name)
    {
        // "MyApp2Go" breaks before capitals into "My-App2-Go", lowercases, and splits into my,
        // app2, go, giving "my-app2-go". "3D Viewer" becomes 3, d, viewer, which joins to
        // "3-d-viewer" and gets the "app-" prefix. Input with no letters or digits gives "app".
        var parts = NonAlphanumeric().Split(WordBreak().Replace(name, "-").ToLowerInvariant())
            .Where(word => word.Length > 0)
            .ToList();
        var builder = new StringBuilder();
        foreach (var part in parts)
        {
            // A part that starts with a digit is glued to the previous part ("Item 2" gives
            // "item2"), so no segment after a dash starts with a digit.
            if (builder.Length > 0 && !char.IsDigit(part[0]))
                builder.Append('-');
            builder.Append(part);
        }
        return builder.Length == 0 ? "app"
            : char.IsLetter(builder[0]) ? builder.ToString() : "app-" + builder;
    }

    /// <summary>
    /// Synchronous and offline: it writes four files and .gitignore and installs nothing, so it has
    /// no failure path of its own.
    /// </summary>
    internal static ProjectTemplateResult CreateApplication(ProjectTemplateRequest request, IOutputPane output)
    {
        var directory = request.ProjectDirectory;
        // The $$ raw string uses {{ }} for interpolation, so the JSON's single braces stay
        // literal.
        Write(directory, "package.json", $$"""
            {
              "name": "{{PackageName(request.Name)}}",
              "version": "1.0.0",
              "private": true,
              "type": "module",
              "main": "index.js",
              "scripts": {
                "start": "node index.js",
                "test": "node --test"
              }
            }
            """);
        Write(directory, "index.js", """
            import { greeting } from "./greeting.js";

            console.log(greeting("World"));
            """);
        Write(directory, "greeting.js", """
            export function greeting(name) {
              return `Hello, ${name}!`;
            }
            """);
        // Node's own test runner: no packages, nothing to install.
        Write(directory, Path.Combine("test", "greeting.test.js"), """
            import { test } from "node:test";
            import assert from "node:assert/strict";
            import { greeting } from "../greeting.js";

            test("greets by name", () => {
              assert.equal(greeting("World"), "Hello, World!");
            });
            """);
        Write(directory, ".gitignore", "node_modules/\n");
        output.WriteLine("Wrote a Node.js project; it has no dependencies to install.");
        return new ProjectTemplateResult(true, Path.Combine(directory, "index.js"));
    }

    internal static async Task<ProjectTemplateResult> CreateTypeScriptApplicationAsync(
        NodeVersions versions, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        var directory = request.ProjectDirectory;
        Write(directory, "package.json", $$"""
            {
              "name": "{{PackageName(request.Name)}}",
              "version": "1.0.0",
              "private": true,
              "type": "module",
              "main": "dist/index.js",
              "scripts": {
                "build": "tsc",
                "start": "node dist/index.js"
              },
              "devDependencies": {
                "typescript": "{{TypeScript}}"
              }
            }
            """);
        // Default options: no declaration files and no exclude list, since this project has no
        // tests.
        WriteTsConfig(directory);
        Write(directory, Path.Combine("src", "index.ts"), """
            export function greeting(name: string): string {
              return `Hello, ${name}!`;
            }

            console.log(greeting("World"));
            """);
        Write(directory, ".gitignore", "node_modules/\ndist/\n");
        // A failed or impossible install is only reported; the project is still returned as
        // created.
        await InstallAsync(versions, directory, output, cancellationToken);
        return new ProjectTemplateResult(true, Path.Combine(directory, "src", "index.ts"));
    }

    internal static async Task<ProjectTemplateResult> CreateVitestLibraryAsync(
        NodeVersions versions, ProjectTemplateRequest request, IOutputPane output, CancellationToken cancellationToken)
    {
        var directory = request.ProjectDirectory;
        Write(directory, "package.json", $$"""
            {
              "name": "{{PackageName(request.Name)}}",
              "version": "1.0.0",
              "type": "module",
              "main": "dist/index.js",
              "types": "dist/index.d.ts",
              "scripts": {
                "build": "tsc",
                "test": "vitest run"
              },
              "devDependencies": {
                "typescript": "{{TypeScript}}",
                "vitest": "{{Vitest}}"
              }
            }
            """);
        // Declaration output produces dist/index.d.ts, which matches "types" in package.json. The
        // exclude list keeps test files out of dist.
        WriteTsConfig(directory, declaration: true, exclude: "src/**/*.test.ts");
        Write(directory, Path.Combine("src", "index.ts"), """
            export function add(a: number, b: number): number {
              return a + b;
            }
            """);
        Write(directory, Path.Combine("src", "index.test.ts"), """
            import { describe, expect, it } from "vitest";
            import { add } from "./index.js";

            describe("add", () => {
              it("adds two numbers", () => {
                expect(add(2, 3)).toBe(5);
              });
            });
            """);
        Write(directory, ".gitignore", "node_modules/\ndist/\n");
        await InstallAsync(versions, directory, output, cancellationToken);
        return new ProjectTemplateResult(true, Path.Combine(directory, "src", "index.ts"));
    }

    /// <summary>
    /// Builds tsconfig.json by joining lines instead of serializing. Options are joined with ",\n"
    /// so the last one gets no trailing comma, and "include" gets a comma only when an "exclude"
    /// line follows it.
    /// </summary>
    private static void WriteTsConfig(string directory, bool declaration = false, string? exclude = null)
    {
        List<string> options =
        [
            """
            "target": "es2022"
            """,
            """
            "module": "nodenext"
            """,
            """
            "moduleResolution": "nodenext"
            """,
            """
            "rootDir": "src"
            """,
            """
            "outDir": "dist"
            """
        ];
        // "declaration" is inserted before strict and skipLibCheck, so the option order is fixed
        // for both callers.
        if (declaration) options.Add("\"declaration\": true");
        options.AddRange(["\"strict\": true", "\"skipLibCheck\": true"]);
        List<string> lines =
        [
            "{",
            "  \"compilerOptions\": {",
            string.Join(",\n", options.Select(o => "    " + o)),
            "  },",
            "  \"include\": [\"src\"]" + (exclude is null ? string.Empty : ",")
        ];
        if (exclude is not null) lines.Add("  \"exclude\": [\"" + exclude + "\"]");
        lines.Add("}");
        Write(directory, "tsconfig.json", string.Join("\n", lines));
    }

    /// <summary>
    /// A missing npm or a non-zero exit from npm install is written to the output pane and not
    /// returned, so callers always continue and report success.
    /// </summary>
    private static async Task InstallAsync(
        NodeVersions versions, string directory, IOutputPane output, CancellationToken cancellationToken)
    {
        var npm = NodeTools.Find("npm", versions.Current);
        if (npm is null)
        {
            output.WriteLine("npm wasn't found, so the tools aren't installed yet. " + NodeTools.InstallHint("npm"));
            return;
        }

        if (await ProcessRunner.RunAsync(npm, ["install"], directory,
                NodeTools.Environment(versions.Current), output, cancellationToken) != 0)
        {
            output.WriteLine("npm install didn't finish; use Tools › Node.js › Install Dependencies once the folder is open.");
        }
    }

    internal static string PackageName(string name)
    {
        // "My App!" lowercases to "my app!", becomes "my-app-" after replacing the disallowed run,
        // and is trimmed to "my-app". Dots, underscores and dashes inside the name are kept; only
        // leading and trailing ones are trimmed. An empty result becomes "app".
        var package = NonPackage().Replace(name.ToLowerInvariant(), "-").Trim('-', '.', '_');
        return package.Length > 0 ? package : "app";
    }

    private static void Write(string directory, string relative, string text)
    {
        var path = Path.Combine(directory, relative);
        // Creates any subfolders in the relative path, such as "src" or "test", before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Normalizes line endings to LF, leaves exactly one trailing newline, writes UTF-8 without
        // a BOM, and overwrites any existing file.
        File.WriteAllText(path, text.ReplaceLineEndings("\n").TrimEnd('\n') + "\n", new UTF8Encoding(false));
    }

    /// <summary>
    /// Used after lowercasing, so every run of characters other than a-z and 0-9, capitals
    /// included, becomes a split point.
    /// </summary>
    [GeneratedRegex("[^a-z0-9]+")]
    private static partial Regex NonAlphanumeric();

    /// <summary>
    /// A zero-width match between a lowercase letter or digit and a capital. It must run on the
    /// original casing, before ToLowerInvariant.
    /// </summary>
    [GeneratedRegex("(?<=[a-z0-9])(?=[A-Z])")]
    private static partial Regex WordBreak();

    /// <summary>
    /// Matches runs of characters that PackageName replaces with a single dash; it runs on the
    /// lowercased name.
    /// </summary>
    [GeneratedRegex("[^a-z0-9._-]+")]
    private static partial Regex NonPackage();
}
