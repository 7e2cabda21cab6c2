using System.Text.Json;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Node;

/// <summary>The built-in ESLint language server: finding it, launching it, and configuring it.</summary>
/// <remarks>
/// The server is external — <c>npm install --global vscode-langservers-extracted</c>
/// puts <c>vscode-eslint-language-server</c> on PATH — and speaks LSP over stdio (<c>--stdio</c>).
/// A project uses the mode only where an ESLint configuration is present.
/// </remarks>
internal static class EslintServer
{
    /// <summary>The ESLint server command on PATH.</summary>
    public const string Command = "vscode-eslint-language-server";

    /// <summary>The command that installs the server.</summary>
    public const string Install = "npm install --global vscode-langservers-extracted";

    /// <summary>
    /// The package manager a project uses, if it has an ESLint setup: its <c>package.json</c> at
    /// <paramref name="root"/> or in a workspace member — the same inheritance the server uses to
    /// find its configuration -, with ESLint installed, and a configuration file or a
    /// <c>package.json</c> <c>eslintConfig</c> key.
    /// </summary>
    public static string? FindSetup(string root)
    {
        string rootManifest = Path.Combine(root, "package.json");
        if (!File.Exists(rootManifest))
            return null;

        try
        {
            NodePackage package = NodePackage.Read(rootManifest);
            IEnumerable<NodePackage?> candidates = new[] { package }
                .Concat(package.WorkspaceFolders().Select(folder => TryRead(Path.Combine(folder, "package.json"))).OfType<NodePackage>());
            return candidates.Any(p => p.InstalledVersion("eslint", root) != null && HasConfig(p.Directory, root))
                ? NodePackage.PackageManagerFor(package, root)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private static NodePackage? TryRead(string path)
    {
        try { return NodePackage.Read(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private static readonly string[] ConfigFiles =
    {
        "eslint.config.js", "eslint.config.mjs", "eslint.config.cjs", "eslint.config.ts", "eslint.config.mts", "eslint.config.cts",
        ".eslintrc", ".eslintrc.js", ".eslintrc.cjs", ".eslintrc.json", ".eslintrc.yaml", ".eslintrc.yml",
    };

    // A workspace member usually keeps no configuration of its own: the server finds the folder's
    // one by searching upward to the workspace it knows from workspaceFolder.uri.
    private static bool HasConfig(string directory, string root)
    {
        for (string? folder = directory; folder != null; folder = Path.GetDirectoryName(folder))
        {
            if (ConfigFiles.Any(name => File.Exists(Path.Combine(folder, name))))
                return true;
            string manifest = Path.Combine(folder, "package.json");
            if (File.Exists(manifest) && File.ReadAllText(manifest).Contains("\"eslintConfig\"", StringComparison.Ordinal))
                return true;
            if (string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                break;
        }
        return false;
    }

    /// <summary>How to start the server: its <c>--stdio</c> mode, and the given configuration.</summary>
    public static LanguageServerLaunch Launch(string root, string configured, string packageManager)
    {
        string command = configured.Trim();
        return new LanguageServerLaunch(command.Length > 0 ? command : Command, [ "--stdio" ])
        {
            Settings = Settings(root, packageManager),
        };
    }

    /// <summary>The settings the server acts on, in VS Code's ESLint extension's shape.</summary>
    public static Dictionary<string, object?> Settings(string root, string packageManager) => new()
    {
        ["validate"] = "on",
        ["run"] = "onType",
        ["packageManager"] = packageManager,
        ["useESLintClass"] = false,
        ["experimental"] = new Dictionary<string, object?>(),
        ["codeActionOnSave.mode"] = "all",
        ["format"] = false,
        ["quiet"] = false,
        ["onIgnoredFiles"] = "off",
        ["options"] = new Dictionary<string, object?>(),
        ["rulesCustomizations"] = Array.Empty<object?>(),
        ["problems.shortenToSingleLine"] = false,
        ["nodePath"] = null,
        ["workingDirectory.mode"] = "auto",
        ["workspaceFolder.uri"] = new Uri(Path.GetFullPath(root)).AbsoluteUri,
        ["workspaceFolder.name"] = Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)),
        ["codeAction.disableRuleComment.enable"] = true,
        ["codeAction.disableRuleComment.location"] = "separateLine",
        ["codeAction.disableRuleComment.commentStyle"] = "line",
        ["codeAction.showDocumentation.enable"] = false,
    };
}
