using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TordaTia.Plugin.Node;

/// <summary>Резолв TypeScript/JavaScript language server'а.</summary>
/// <remarks>
/// Начиная с TypeScript 7.0 tsc (native Go из microsoft/typescript-go) сам
/// является языковым сервером и запускается как <c>tsc --lsp --stdio</c>.
/// Для более ранних версий используется <c>typescript-language-server --stdio</c>.
/// </remarks>
internal static class TypeScriptServer
{
    /// <summary>Команда языкового сервера из PATH — до 6.x. Начиная с 7.0 не ставится (см. <see cref="Install"/>).</summary>
    public const string LanguageServer = "typescript-language-server";

    /// <summary>
    /// Команда для установки и объяснение причины.
    /// </summary>
    public const string Install =
        "npm install --global typescript   (TypeScript 7 and later have the language server built in)";

    /// <summary>
    /// Choose returns these same array instances to every caller, so they must never be modified.
    /// </summary>
    private static readonly string[] NativeArguments = ["--lsp", "--stdio"];   // native tsc из typescript 7+ — сам язсервер
    private static readonly string[] LanguageServerArguments = ["--stdio"];    // typescript-language-server

    /// <summary>
    /// Компонует команду из явно настроенного пути: tsc-имя — native-
    /// язсервер (--lsp --stdio), остальное (typescript-language-server,
    /// observerCommand-прокси) — --stdio.
    /// </summary>
    public static (string Command, string[] Arguments) Choose(
        string configured, string? projectTsc, bool languageServerInstalled, string? nativeTscOnPath)
    {
        // A blank or whitespace-only setting counts as unset and falls through to the probes.
        var configuredTrim = configured.Trim();
        if (configuredTrim.Length > 0)
        {
            // Any file named tsc, in any case and with any extension (e.g. "TSC.cmd"), gets the
            // native arguments.
            return (configuredTrim, IsTsc(configuredTrim) ? NativeArguments : LanguageServerArguments);
        }
        if (projectTsc is not null)
        {
            return (projectTsc, NativeArguments);   // probe-подтверждённый tsc 7+
        }
        // A global language server wins over a global tsc, but not over the project's own tsc 7+.
        if (languageServerInstalled)
        {
            return (LanguageServer, LanguageServerArguments);
        }
        if (nativeTscOnPath is not null)
        {
            return (nativeTscOnPath, NativeArguments);
        }
        // Reached with nothing found, so the returned command may not exist.
        return (LanguageServer, LanguageServerArguments);   // не установлен — indicator-инсталлер + чистый отказ старта
    }

    /// <summary>Финальный lsp-запуск.</summary>
    public static Sdk.LanguageServerLaunch Launch(string root, string configured)    // outbound: resolve + process
    {
        (string Command, string[] Arguments) resolved;
        // The probes read files and start a process, so they run only when nothing is configured.
        if (configured.Trim().Length <= 0)
        {
            resolved = Choose("", ProjectNativeTsc(root), FindOnPath(LanguageServer) is not null, NativeTscOnPath());
        }
        else
        {
            // Null and false leave the configured branch as the only one that can be taken.
            resolved = Choose(configured, null, false, null);
        }
        // Settings and InitializationOptions carry the same hint choices and must be kept in step.
        return new Sdk.LanguageServerLaunch(resolved.Command, resolved.Arguments)
        {
            // Hint-преференции: имена параметров — только для литералов
            Settings = new Dictionary<string, object?>
            {
                ["typescript.inlayHints.parameterNames.enabled"] = "literals",
                ["typescript.inlayHints.functionLikeReturnTypes.enabled"] = true,
                ["javascript.inlayHints.parameterNames.enabled"] = "literals",
                ["javascript.inlayHints.functionLikeReturnTypes.enabled"] = true,
            },
            // неизвестные ключи игнорируются сервером
            InitializationOptions = new
            {
                hostInfo = "TordaTia Studio",
                preferences = new
                {
                    includeInlayParameterNameHints = "literals",
                    includeInlayFunctionLikeReturnTypeHints = true,
                },
            },
        };
    }

    /// <summary>
    /// Compares only the file name without its extension: "tsc.exe" matches, "tsc7" does not.
    /// </summary>
    private static bool IsTsc(string path)
        => Path.GetFileNameWithoutExtension(path).Equals("tsc", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Строка-команда без аргументов или null. Project-scoped tsc-команда
    /// с версией
    /// major 7+ — native Go-LS от microsoft/typescript-go.
    /// </summary>
    internal static string? ProjectNativeTsc(string root)   // outbound: FS probe
    {
        var packageJson = Path.Combine(root, "node_modules", "typescript", "package.json");
        var command = Path.Combine(root, "node_modules", ".bin", OperatingSystem.IsWindows() ? "tsc.cmd" : "tsc");
        // Both checks must pass. A missing or unreadable package.json gives 0, which fails the
        // version check.
        return MajorVersion(packageJson) >= 7 && File.Exists(command) ? command : null;
    }

    /// <summary>"6.0.3" → 6. null/битое? 0 — несопоставимо.</summary>
    internal static int MajorVersion(string packageJson)
    {
        try
        {
            var text = File.ReadAllText(packageJson);
            using var document = JsonDocument.Parse(text);
            // "7.0.1" gives 7. A missing version or a non-numeric major such as "next" gives 0.
            return document.RootElement.TryGetProperty("version", out var version)
                && version.GetString() is { } v
                && int.TryParse(v.Split('.')[0], out var major) ? major : 0;   // битый X.Y.Z=несопоставимо
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return 0;
        }
    }

    private static string? NativeTscOnPath()    // outbound: tsc --version subprocess
    {
        var path = FindOnPath("tsc");
        if (path is null)
        {
            return null;
        }
        try
        {
            using var process = Process.Start(new ProcessStartInfo(path, "--version")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            })!;
            // The output is read to the end first, so it is complete before the bounded wait.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            // Takes the last space-separated token: "Version 7.0.1" gives 7. Empty output fails
            // the parse and gives null.
            return int.TryParse((output.Trim().Split(' ').LastOrDefault() ?? "").Split('.')[0], out var major) && major >= 7 ? path : null;   // major парсится, а не substring
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null;
        }
    }

    private static string? FindOnPath(string command)   // outbound: FS walk по PATH
    {
        var directories = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        // Without PATHEXT, a default extension list is used on Windows. Other systems try only the
        // bare name.
        var extensions = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : (IEnumerable<string>)[""];
        // Returns the first existing file, in PATH order. Within each directory, extensions are
        // tried in order.
        return directories
            .SelectMany(directory => extensions.Select(@extension => Path.Combine(directory.Trim('"'), command + @extension)))
            .FirstOrDefault(File.Exists);
    }
}
