using System.Text;

namespace TordaTia.Plugin.DotNet;

/// <summary>The script that runs a program on a Linux device.</summary>
internal static class LaunchScript
{
    public const string FileName = "run.sh";

    /// <param name="debugPort">
    /// The port that netcoredbg is to listen on, or 'null' to run the program itself.
    /// </param>
    public static string Text(string name, IReadOnlyDictionary<string, string> environment,
            IReadOnlyList<string> arguments, int? debugPort)
    {
        var text = new StringBuilder();
        text.Append("#!/bin/sh\n");
        text.Append($"# TordaTia Studio: runs {name} on this device.\n");

        // The folder that the files are in, so that everything else in this is relative to them.
        text.Append("cd \"$(dirname \"$0\")\"\n");

        // The executables may have lost their executable bits on the way, so they're made
        // executable here.
        text.Append($"chmod +x {Quote("app/" + name)}{(debugPort is null ? "" : " netcoredbg/netcoredbg")}\n");

        // Debugging ends here: the environment and arguments reach the program through the launch
        // request, not this script.
        if (debugPort is { } port)
        {
            // The debugger starts the program itself, with the environment from the launch request.
            text.Append($"exec ./netcoredbg/netcoredbg --server={port} --interpreter=vscode\n");
            return text.ToString();
        }

        foreach (var (key, value) in environment)
            text.Append($"export {key}={Quote(value)}\n");
        text.Append("cd app\n");
        // exec replaces the shell, so signals and the exit status are the program's own.
        text.Append(string.Join(' ', new[] { "exec", "./" + Quote(name) }.Concat(arguments.Select(Quote))));
        text.Append('\n');
        return text.ToString();
    }

    /// <summary>
    /// POSIX single quoting: each ' becomes '\'' so that it's gives 'it'\''s'.
    /// </summary>
    public static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";
}
