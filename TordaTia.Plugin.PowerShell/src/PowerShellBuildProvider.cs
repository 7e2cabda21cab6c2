using System.Diagnostics;
using TordaTia.Sdk;

namespace TordaTia.Plugin.PowerShell;

/// <summary>The PowerShell ecosystem at the file: check it with the PowerShell parser, run it.</summary>
internal sealed class PowerShellBuildProvider(IPluginSettings settings) : IBuildProvider
{
    public string Id => "powershell";
    public string DisplayName => "PowerShell";

    /// <summary>
    /// Resolved on every access, so a changed PowerShell path applies to the next build or run.
    /// </summary>
    private string Host => PowerShellHost.Find(settings.GetString("powershellPath"), PowerShellHost.IsOnPath);

    public int GetAffinity(BuildContext context)
        => IsPowerShellFile(context.ActiveFile) ? 100 : 0;

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var file = context.ActiveFile!;
        // The file path reaches CheckScript through TORDATIA_PS_FILE instead of the command text,
        // so quotes or spaces in it need no escaping.
        return ProcessRunner.RunAsync(
            Host,
            [.. PowerShellHost.CommonArguments, "-Command", CheckScript],
            Path.GetDirectoryName(file),
            PowerShellHost.PlainOutput(new Dictionary<string, string> { ["TORDATIA_PS_FILE"] = file }),
            output,
            cancellationToken);
    }

    public async Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var script = context.ActiveFile!;
        // A .psm1 or .psd1 can't be started with -File; the 1 is returned as a failed exit code.
        if (!IsScript(script))
        {
            output.WriteLine(Path.GetFileName(script) + " is a module or a data file: Run starts a script (.ps1).");
            return 1;
        }

        return await ProcessRunner.RunAsync(
            Host,
            [.. PowerShellHost.CommonArguments, "-File", script, .. context.Run.ArgumentList],
            context.Run.WorkingDirectory ?? context.WorkspaceRoot ?? Path.GetDirectoryName(script),
            PowerShellHost.PlainOutput(context.Run.Environment),
            output,
            cancellationToken);
    }

    /// <summary>
    /// A new parser for each build, because the parser keeps state between lines.
    /// </summary>
    public IBuildOutputParser CreateOutputParser(BuildContext context) => new PowerShellOutputParser();

    internal static bool IsPowerShellFile(string path)
        => path is not null && (IsScript(path) || path.EndsWith(".psm1", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".psd1", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// IsScript has no null check; IsPowerShellFile and the debug provider test for null before
    /// calling it.
    /// </summary>
    internal static bool IsScript(string path) => path.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// PowerShell's parser, without running anything: the file comes in through an environment
    /// variable, and each error is written as "path(line,column): error id: message".
    /// </summary>
    internal const string CheckScript = "$tokens = $null; $errors = $null\r\n" +
        "[void][System.Management.Automation.Language.Parser]::ParseFile($env:TORDATIA_PS_FILE, [ref]$tokens, [ref]$errors)\r\n" +
        "foreach ($e in $errors) {\r\n" +
        "    '{0}({1},{2}): error {3}: {4}' -f $env:TORDATIA_PS_FILE, $e.Extent.StartLineNumber, $e.Extent.StartColumnNumber, $e.ErrorId, ($e.Message -replace '\\s+', ' ')\r\n" +
        "}\r\nif ($errors) { exit 1 }\r\n" +
        "'No syntax errors in {0}.' -f (Split-Path -Leaf $env:TORDATIA_PS_FILE)";
}

/// <summary>
/// Debugs a .ps1 through PowerShell Editor Services. The script is wrapped so that all its
/// output goes to stderr, Write-Host -NoNewline keeps its layout, stderr is flushed before the
/// process exits, and the script's exit code becomes the process's.
/// </summary>
internal sealed partial class PowerShellDebugProvider(IPluginSettings settings, EditorServices editorServices) : IDebugProvider
{
    public string Id => "powershell";
    public string DisplayName => "PowerShell";

    public int GetAffinity(BuildContext context)
    {
        var file = context.ActiveFile;
        return file is not null && PowerShellBuildProvider.IsScript(file) ? 100 : 0;
    }

    public async Task<DebugLaunch?> PrepareAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var file = context.ActiveFile;
        if (file is null || !PowerShellBuildProvider.IsScript(file))
        {
            output.WriteLine("Nothing to debug: open a PowerShell script (.ps1).");
            return null;
        }

        var directory = context.Run.WorkingDirectory ?? context.WorkspaceRoot ?? Path.GetDirectoryName(file);
        return await PrepareLaunchAsync(
            Path.GetFileName(file), ScriptCall(file, context.Run.ArgumentList),
            directory!, context.Run.Environment, output);
    }

    internal async Task<DebugLaunch?> PrepareLaunchAsync(
        string name, string call, string workingDirectory,
        IReadOnlyDictionary<string, string> environment, IOutputPane output)
    {
        var started = await editorServices.EnsureInstalledAsync();
        if (started is null)
        {
            output.WriteLine("Debugging PowerShell needs PowerShell Editor Services: Tools › PowerShell › Install PowerShell Editor Services.");
            return null;
        }

        var host = PowerShellHost.Find(settings.GetString("powershellPath"), PowerShellHost.IsOnPath);
        // "script" holds the wrapper's text, not a path, so arguments and the exit code pass
        // through Wrapper.
        var configuration = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "PowerShell",
            ["request"] = "launch",
            ["name"] = name,
            ["script"] = Wrapper(call),
            ["cwd"] = workingDirectory,
            ["createTemporaryIntegratedConsole"] = false,
        };

        output.WriteLine($"Debugging {name} with {host}");
        // StandardErrorIsOutput matches Wrapper, which writes everything the script prints to
        // stderr.
        return new DebugLaunch(
            DebugAdapter.Process(
                host,
                EditorServices.DebugArguments(EditorServices.FindStartScript(started), started, EditorServices.DataDirectory),
                workingDirectory,
                EditorServices.WatchdogEnvironment(environment)) with { StandardErrorIsOutput = true },
            "PowerShell", configuration)
        { Name = name };
    }

    /// <summary>
    /// Builds a call such as &amp; 'C:\s.ps1' -Verbose -Name:'it''s' 'a b' from the arguments
    /// "-Verbose", "-Name:it's" and "a b". Anything that isn't a parameter name is quoted, so it
    /// arrives literally, without variable expansion.
    /// </summary>
    internal static string ScriptCall(string script, IEnumerable<string> arguments)
    {
        var call = new System.Text.StringBuilder("& ").Append(Quote(script));
        foreach (var argument in arguments)
        {
            call.Append(' ');
            if (ParameterName().IsMatch(argument))
                call.Append(argument);
            else if (ParameterWithValue().Match(argument) is { Success: true } named)
                call.Append(named.Groups["name"].Value).Append(':').Append(Quote(named.Groups["value"].Value));
            else
                call.Append(Quote(argument));
        }
        return call.ToString();
    }

    /// <summary>
    /// *&gt;&amp;1 folds every stream into the pipeline. Write-Host records keep their -NoNewline;
    /// other objects are formatted at width 240 and trimmed. A terminating error is printed and
    /// gives exit code 1.
    /// </summary>
    internal static string Wrapper(string call) =>
        "$tordaTiaExitCode = 0\r\n" +
        "try {\r\n" +
        "    " + call + " *>&1 | ForEach-Object {\r\n" +
        "        if ($_ -is [System.Management.Automation.InformationRecord] -and $_.MessageData -is [System.Management.Automation.HostInformationMessage]) {\r\n" +
        "            if ($_.MessageData.NoNewLine) { [Console]::Error.Write($_.MessageData.Message) } else { [Console]::Error.WriteLine($_.MessageData.Message) }\r\n" +
        "        }\r\n" +
        "        else { [Console]::Error.WriteLine(($_ | Out-String -Width 240).TrimEnd()) }\r\n" +
        "    }\r\n" +
        "    if ($LASTEXITCODE) { $tordaTiaExitCode = $LASTEXITCODE }\r\n" +
        "}\r\n" +
        "catch {\r\n" +
        "    [Console]::Error.WriteLine(($_ | Out-String -Width 240).TrimEnd())\r\n" +
        "    $tordaTiaExitCode = 1\r\n" +
        "}\r\n" +
        "finally {\r\n" +
        "    [Console]::Error.Flush()\r\n" +
        "    [Environment]::Exit($tordaTiaExitCode)\r\n" +
        "}";

    /// <summary>
    /// A bare name, including the "-Name:" form, is passed unquoted; only ASCII letters, digits and
    /// underscores count.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^-[A-Za-z_][A-Za-z0-9_]*:?$")]
    private static partial System.Text.RegularExpressions.Regex ParameterName();

    [System.Text.RegularExpressions.GeneratedRegex("^(?<name>-[A-Za-z_][A-Za-z0-9_]*):(?<value>.+)$")]
    private static partial System.Text.RegularExpressions.Regex ParameterWithValue();

    /// <summary>
    /// PowerShell also takes the typographic single quotes as quote characters, so each is doubled
    /// like ' is: it’s becomes 'it’’s'.
    /// </summary>
    internal static string Quote(string text)
        => "'" + QuoteCharacter().Replace(text, "$0$0") + "'";

    [System.Text.RegularExpressions.GeneratedRegex("['‘’‚‛]")]
    private static partial System.Text.RegularExpressions.Regex QuoteCharacter();
}

/// <summary>Finds the PowerShell the checks and runs use.</summary>
internal static class PowerShellHost
{
    public const string Pwsh = "pwsh";              // PowerShell 7+, cross-platform
    public const string WindowsPowerShell = "powershell"; // PowerShell 5.1, ships with Windows

    /// <summary>
    /// The configured host if there is one; otherwise pwsh from the PATH, falling to Windows
    /// PowerShell where pwsh isn't installed rather than failing with a missing-program error.
    /// </summary>
    public static string Find(string configured, Func<string, bool> isOnPath)
    {
        // configured must not be null; a value of only whitespace counts as empty.
        var custom = configured.Trim();
        if (!string.IsNullOrEmpty(custom))
            return custom;

        // Windows PowerShell is chosen only on Windows when pwsh is missing and powershell is
        // found; otherwise pwsh, so a failure names pwsh.
        return OperatingSystem.IsWindows() && !isOnPath(Pwsh) && isOnPath(WindowsPowerShell)
            ? WindowsPowerShell
            : Pwsh;
    }

    /// <summary>Whether a command is reachable through the PATH.</summary>
    public static bool IsOnPath(string command)
    {
        // On Windows each PATHEXT extension is tried (for ".COM;.EXE" that is pwsh.COM, then
        // pwsh.EXE); elsewhere only the bare name.
        string[] styles = OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATHEXT") ?? ".EXE").Split(';', StringSplitOptions.RemoveEmptyEntries)
            : [""];

        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var style in styles)
            {
                try
                {
                    // Windows PATH entries may be enclosed in double quotes.
                    if (File.Exists(Path.Combine(directory.Trim('"'), command + style)))
                        return true;
                }
                catch (ArgumentException)
                {
                    // A malformed PATH entry can't name an executable.
                }
            }
        }

        return false;
    }

    /// <summary>No profile (which would drag in anything the user's $PROFILE sets), no logo, no prompts.</summary>
    public static string[] CommonArguments => ["-NoLogo", "-NoProfile", "-NonInteractive"];

    /// <summary>
    /// The output goes to a pipe rather than a console: NO_COLOR keeps ANSI color sequences out of
    /// it unless the environment already sets it.
    /// </summary>
    public static Dictionary<string, string> PlainOutput(IReadOnlyDictionary<string, string>? environment = null)
    {
        // The caller's dictionary is copied, and TryAdd keeps a NO_COLOR it already sets.
        var result = new Dictionary<string, string>(environment ?? new Dictionary<string, string>());
        result.TryAdd("NO_COLOR", "1");
        return result;
    }
}

/// <summary>
/// Reads PowerShell's error output: the syntax check's lines, PowerShell 7's concise errors and
/// Windows PowerShell's "At ..." location followed by its CategoryInfo.
/// </summary>
internal sealed partial class PowerShellOutputParser : IBuildOutputParser
{
    // The syntax check's lines (CheckScript).
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?<path>.+?)\((?<line>\d+),(?<column>\d+)\): (?<severity>error|warning) (?<code>[^:\s]+): (?<message>.*)$")]
    private static partial System.Text.RegularExpressions.Regex CheckLine();

    // PowerShell 7's concise error header: an optional category, an absolute path and a line number.
    [System.Text.RegularExpressions.GeneratedRegex(@"^(?:\S+: )?(?<path>(?:[A-Za-z]:[\\/]|/|\\\\).+?):(?<line>\d+)$")]
    private static partial System.Text.RegularExpressions.Regex ConciseHeader();

    // The ~~~~ caret under the offending text.
    [System.Text.RegularExpressions.GeneratedRegex(@"^\s+\|\s(?<pad>\s*)~")]
    private static partial System.Text.RegularExpressions.Regex ConciseMarker();

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s+\| (?<message>.*)$")]
    private static partial System.Text.RegularExpressions.Regex ConciseMessage();

    // Windows PowerShell's location line, with the category on a later line.
    [System.Text.RegularExpressions.GeneratedRegex(@"^At (?<path>.+):(?<line>\d+) char:(?<column>\d+)$")]
    private static partial System.Text.RegularExpressions.Regex WindowsLocation();

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*\+ CategoryInfo\s*: (?<message>.*)$")]
    private static partial System.Text.RegularExpressions.Regex WindowsCategory();

    [System.Text.RegularExpressions.GeneratedRegex(@"\x1B\[[0-9;]*m")]
    private static partial System.Text.RegularExpressions.Regex Ansi();

    private (string path, int line)? _concise;
    private int? _conciseColumn;
    private readonly System.Text.StringBuilder _conciseMessage = new();
    // A path that wraps in the console never matches the location line whole, so runs of text
    // accumulate until one does (or until the text grows too long).
    private System.Text.StringBuilder? _wrappedLocation;
    private (string path, int line, int column)? _windows;

    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        // Color sequences are stripped first, so every pattern below sees plain text.
        line = Ansi().Replace(line, "");

        // Once the message has started, further "| " lines continue it; any other line ends the
        // error and is parsed afresh.
        if (_conciseMessage.Length > 0)
        {
            if (ConciseMessage().Match(line) is { Success: true } more)
            {
                _conciseMessage.Append(' ').Append(more.Groups["message"].Value.Trim());
                return [];
            }

            // FinishConcise clears the message, so the call below skips this block and recurses
            // only once.
            var finished = FinishConcise();
            return [.. finished, .. ParseLine(line)];
        }

        // After a header: the caret gives the column, and the "| " lines after it the message.
        if (_concise is not null)
        {
            if (ConciseMarker().Match(line) is { Success: true } marker)
            {
                // The column is the pad's length; FinishConcise raises 0 to 1.
                _conciseColumn = marker.Groups["pad"].Value.Length;
                return [];
            }

            // Before the caret, "| " lines are the quoted source, not the message.
            if (_conciseColumn is not null && ConciseMessage().Match(line) is { Success: true } continuation)
            {
                _conciseMessage.Append(continuation.Groups["message"].Value.Trim());
                return [];
            }

            // The "Line |" gutter and the source line it shows belong to the error too.
            if (line.TrimStart().StartsWith("Line |", StringComparison.Ordinal) || line.Contains(" | ", StringComparison.Ordinal))
                return [];

            // Any other line ends the header without a problem and is parsed below.
            _concise = null;
        }

        if (_wrappedLocation is not null)
        {
            // Pieces of a wrapped line are joined with no separator, since the wrap adds no
            // characters.
            _wrappedLocation.Append(line);
            if (WindowsLocation().Match(_wrappedLocation.ToString()) is { Success: true } joined)
            {
                _wrappedLocation = null;
                _windows = (joined.Groups["path"].Value, int.Parse(joined.Groups["line"].Value), int.Parse(joined.Groups["column"].Value));
            }
            else if (_wrappedLocation.Length > 2000)
            {
                // After 2000 characters the location is dropped without a problem, so one odd "At
                // " line can't swallow the rest of the output.
                _wrappedLocation = null;
            }

            return [];
        }

        // A warning severity is accepted, though CheckScript writes only errors.
        if (CheckLine().Match(line) is { Success: true } check)
        {
            return
            [
                new BuildProblem(check.Groups["path"].Value, int.Parse(check.Groups["line"].Value), int.Parse(check.Groups["column"].Value),
                    check.Groups["severity"].Value == "warning" ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error, check.Groups["message"].Value)
                { Code = check.Groups["code"].Value },
            ];
        }

        // Only a path that exists starts an error, so other lines ending in ":number" are ignored.
        if (ConciseHeader().Match(line) is { Success: true } header && File.Exists(header.Groups["path"].Value))
        {
            _concise = (header.Groups["path"].Value, int.Parse(header.Groups["line"].Value));
            _conciseColumn = null;
            return [];
        }

        if (line.StartsWith("At ", StringComparison.Ordinal))
        {
            if (WindowsLocation().Match(line) is { Success: true } location)
                _windows = (location.Groups["path"].Value, int.Parse(location.Groups["line"].Value), int.Parse(location.Groups["column"].Value));
            else
                _wrappedLocation = new System.Text.StringBuilder(line);

            return [];
        }

        // The location waits through any lines until a CategoryInfo line gives its message.
        if (_windows is var (path, number, column) && WindowsCategory().Match(line) is { Success: true } category)
        {
            _windows = null;
            return [new BuildProblem(path, number, column, BuildProblemSeverity.Error, category.Groups["message"].Value.Trim())];
        }

        return [];
    }

    /// <summary>
    /// At the end of output, a concise error still pending is flushed; a Windows location with no
    /// CategoryInfo yields nothing.
    /// </summary>
    public IEnumerable<BuildProblem> Complete() => FinishConcise();

    private IEnumerable<BuildProblem> FinishConcise()
    {
        // A header without message lines yields no problem.
        if (_concise is not var (path, line) || _conciseMessage.Length == 0)
            return [];

        var problem = new BuildProblem(path, line, Math.Max(1, _conciseColumn ?? 1), BuildProblemSeverity.Error, _conciseMessage.ToString());
        _concise = null;
        _conciseMessage.Clear();
        return [problem];
    }
}
