using System.ComponentModel;
using System.Text;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>
/// What an agent may see of the open project: its files, read here under the project's own
/// ignore rules. Paths are relative to its root, and never reach outside it; folders that
/// hold credentials are never read (and aren't listed), and text that could still hold secrets
/// comes back with their values hidden. Changes and commands are offered only as far as the user allows them.
/// </summary>
/// <remarks>
/// • The project's root can change while the agent is running (the IDE opens another
///   project), so every call re-reads it.
/// </remarks>
internal sealed partial class WorkspaceTools : TordaTia.Sdk.IAgentTools
{
    /// <summary>Folders that aren't the project's content and aren't worth reading.</summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".hg", ".svn", ".vs", ".idea",
        "bin", "obj", "node_modules", "packages", "__pycache__", ".venv", "venv", "target", "build", "dist", "out", ".gradle"
    };

    /// <summary>Folders that hold credentials; their files are never read, with or without the secret rules.</summary>
    private static readonly HashSet<string> SecretFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ssh", ".aws", ".azure", ".kube", ".gnupg", ".docker"
    };

    /// <summary>File names that hold credentials (compared the way a shell compares names: * any run, ? one character, case-insensitive).</summary>
    private static readonly string[] SecretPatterns =
    [
        ".env", ".env.*",
        "*.pfx", "*.p12", "*.p8", "*.pem", "*.key", "*.snk",
        "id_rsa*", "id_ed25519*", "id_ecdsa*",
        "*.keystore", "*.jks",
        "credentials*",
        "secrets.json",
        "*.publishsettings", "*.pubxml.user",
        ".npmrc", ".pypirc", ".netrc", "_netrc", ".git-credentials",
        "keystore.properties",
        "*.tfvars", "*.tfstate", "*.tfstate.*",
        "kubeconfig*"
    ];

    /// <summary>How much of a file a read returns at most.</summary>
    public const int MaxFileCharacters = 100_000;

    /// <summary>How many entries a listing returns at most.</summary>
    public const int MaxListed = 500;

    /// <summary>How many matching lines a search returns at most.</summary>
    public const int MaxMatches = 100;

    /// <summary>How long a text written or read whole may be.</summary>
    public const int MaxWrittenCharacters = 1_000_000;

    /// <summary>The project's file that says what agents may not see.</summary>
    public const string IgnoreFile = ".agentignore";

    /// <summary>What a hidden secret value shows as.</summary>
    public const string Hidden = "***";

    private readonly Func<string?> root;
    private readonly IOpenFiles? openFiles;
    private readonly ICommandHost? commandHost;

    public WorkspaceTools(Func<string?> root, AgentPermissions? permissions = null, IOpenFiles? openFiles = null,
        ICommandHost? commandHost = null)
    { this.root = root; this.openFiles = openFiles; this.commandHost = commandHost; Permissions = permissions ?? new AgentPermissions(null); }

    /// <summary>The project the agent is working in, or null when none is open.</summary>
    public string? Root => root();

    /// <summary>What the user has allowed ai to do, here.</summary>
    public AgentPermissions Permissions { get; }

    /// <summary>The commands the agent runs, made when first needed.</summary>
    private AgentCommands? commands;

    private AgentCommands Commands => commands ??= new AgentCommands(Permissions, commandHost);

    /// <summary>What runs commands: the shell that the IDE has handed ai (null without one).</summary>
    public ICommandHost? Host => commandHost;

    /// <summary>
    /// The tools offered this turn: the reading ones always, the change and command ones when allowed.
    /// </summary>
    public IEnumerable<(string Name, string Description, IReadOnlyDictionary<string, object> Parameters, string[] Required)> Offered()
    {
        var abilities = Permissions.Abilities;
        // The abilities are read once per call, and the reading tools always come first.
        return [.. Definitions, .. ChangeDefinitions.Where(c => abilities.HasFlag(c.Ability)).Select(c => c.Definition)];
    }

    // IAgentTools: what this project offers, over the ai plugin's wire names.
    string? TordaTia.Sdk.IAgentTools.ProjectRoot => Root;

    TordaTia.Sdk.AgentAbilities TordaTia.Sdk.IAgentTools.Allowed => Permissions.Abilities;

    IReadOnlyList<TordaTia.Sdk.AgentTool> TordaTia.Sdk.IAgentTools.Offered()
    {
        var tools = new List<TordaTia.Sdk.AgentTool>();
        tools.AddRange(Offered().Select(t => new TordaTia.Sdk.AgentTool(t.Name, t.Description, t.Parameters, t.Required) { Changes = Changes(t.Name) }));
        return tools;
    }

    TordaTia.Sdk.AgentToolResult TordaTia.Sdk.IAgentTools.Run(string name, IReadOnlyDictionary<string, string>? input,
        CancellationToken cancellationToken)
    {
        var (text, error) = Run(name, input!, cancellationToken);
        return new TordaTia.Sdk.AgentToolResult(text, error);
    }

    string TordaTia.Sdk.IAgentTools.Describe(string name, IReadOnlyDictionary<string, string>? input) => Describe(name, input!);

    string? TordaTia.Sdk.IAgentTools.Outcome(string name, IReadOnlyDictionary<string, string>? input,
        TordaTia.Sdk.AgentToolResult result) => Outcome(name, input, result.Text, result.IsError);

    /// <summary>Whether the named tool changes the project (a file change or a command).</summary>
    public static bool Changes(string name) => ChangeDefinitions.Any(c => c.Definition.Name == name);

    /// <summary>Runs a tool the model called; a failure comes back as its message, marked as an error.</summary>
    public (string Text, bool IsError) Run(string name, IReadOnlyDictionary<string, string> input, CancellationToken cancellationToken = default)
    {
        try
        {
            return name switch
            {
                "list_files" => (List(input.GetValueOrDefault("path")!), false),
                "read_file" => (Read(input.GetValueOrDefault("path") ?? "", Number(input, "start_line"), Number(input, "end_line")), false),
                "search_files" => (Search(input.GetValueOrDefault("pattern") ?? "", input.GetValueOrDefault("path")!), false),
                "write_file" => Change(AgentAbilities.Edit, () => WriteText(Resolve(input.GetValueOrDefault("path") ?? ""), input.GetValueOrDefault("content"))),
                "edit_file" => Change(AgentAbilities.Edit, () => EditFile(input.GetValueOrDefault("path") ?? "", input.GetValueOrDefault("old_text"), input.GetValueOrDefault("new_text"))),
                "delete_file" => Change(AgentAbilities.Delete, () => DeleteFile(input.GetValueOrDefault("path") ?? "")),
                "run_command" => Permissions.Allows(AgentAbilities.Run)
                    ? Commands.Run(input.GetValueOrDefault("command") ?? "", Resolve(""), Number(input, "timeout_seconds"), cancellationToken)
                    : (NotAllowed, true),
                _ => ("There's no tool named " + name + ".", true)
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or Win32Exception or RegexMatchTimeoutException)
        {
            return (e.Message, true);
        }
    }

    /// <summary>How a finished tool call is shown to the user: a change or a command says what it did, a reading what it read.</summary>
    public static string? Outcome(string name, IReadOnlyDictionary<string, string>? input, string result, bool isError)
    {
        if (!Changes(name))
        {
            // A reading tool shows the same line when done as while running.
            return Describe(name, input ?? new Dictionary<string, string>());
        }

        if (name == "run_command")
        {
            return RanOutcome(Command(input), result);
        }

        var path = input?.GetValueOrDefault("path");

        if (!isError)
        {
            return FirstSentence(result); // a change reports what it did: wrote …, edited …, deleted …
        }

        return "Didn't change " + Shown(path) + ": " + FirstSentence(result);
    }

    /// <summary>The command line as written, on one line and cut at 80 characters.</summary>
    private static string Command(IReadOnlyDictionary<string, string>? input)
    {
        var command = (input?.GetValueOrDefault("command") ?? "").ReplaceLineEndings(" ").Trim();
        // 79 characters plus the ellipsis keep the line at 80.
        return command.Length <= 80 ? command : command[..79] + "…";
    }

    /// <summary>What a command did, from the first line of its result: its exit code, that it was stopped, or why it didn't run.</summary>
    private static string RanOutcome(string command, string result)
    {
        // Only the first line decides. "Exit code 2." becomes "Ran `make` (exit code 2)", and
        // anything else but "Stopped…" counts as not run.
        var first = result.Split('\n')[0];

        if (first.StartsWith("Exit code ", StringComparison.Ordinal))
        {
            return $"Ran `{command}` ({first.TrimEnd('.').ToLowerInvariant()})";
        }
        if (first.StartsWith("Stopped", StringComparison.Ordinal))
        {
            return "Ran `" + command + "`: " + FirstSentence(first);
        }

        return "Didn't run `" + command + "`: " + FirstSentence(result);
    }

    private static string FirstSentence(string text)
    {
        // "Deleted a.txt. It's still open in the editor." becomes "Deleted a.txt"; text with no ".
        // " is kept whole, less a trailing period.
        var period = text.IndexOf(". ", StringComparison.Ordinal);

        return (period < 0 ? text : text[..period]).TrimEnd('.');
    }

    /// <summary>How a tool's use is shown to the user while it runs.</summary>
    /// <remarks>
    /// • Names are the model's; anything unknown keeps its own name.
    /// </remarks>
    public static string Describe(string name, IReadOnlyDictionary<string, string> input) => name switch
    {
        "list_files" => "Listed " + Shown(input.GetValueOrDefault("path")),
        "read_file" => "Read " + Shown(input.GetValueOrDefault("path")) + Lines(Number(input, "start_line"), Number(input, "end_line")),
        "search_files" => $"Searched {(string.IsNullOrWhiteSpace(input.GetValueOrDefault("path")) ? "" : input.GetValueOrDefault("path") + " ")}for \"{input.GetValueOrDefault("pattern")}\"",
        "write_file" => "Writing " + Shown(input.GetValueOrDefault("path")),
        "edit_file" => "Editing " + Shown(input.GetValueOrDefault("path")),
        "delete_file" => "Deleting " + Shown(input.GetValueOrDefault("path")),
        "run_command" => "Running `" + Command(input) + "`",
        _ => name
    };

    /// <summary>What an activity line calls the project: "the project" when the question is about all of it.</summary>
    private static string Shown(string? path) => string.IsNullOrWhiteSpace(path) ? "the project" : path;

    /// <summary>The line numbers a read asked for, as words.</summary>
    private static string Lines(int? start, int? end) => (start, end) switch
    {
        (_, null) when start is null => "", (_, null) => $" from line {start}", (null, _) => $" to line {end}", _ => $", lines {start}–{end}"
    };

    /// <summary>A number an agent wrote, if it wrote one.</summary>
    private static int? Number(IReadOnlyDictionary<string, string> input, string key) =>
        int.TryParse(input.GetValueOrDefault(key), out var number) ? number : null;

    /// <summary>The entries of a folder: folders (suffixed with '/') first, then files, relative to the given folder.</summary>
    public string List(string relative)
    {
        var folder = this.Resolve(relative);

        if (!Directory.Exists(folder))
        {
            throw new InvalidOperationException("There's no folder " + relative + " in the project.");
        }

        var ignore = this.Ignore();
        var lines = new StringBuilder();
        var listed = 0;

        // Folders and files share one count, so folders use up the limit first.
        foreach (var directory in new DirectoryInfo(folder).EnumerateDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!this.Visible(directory, ignore))
            {
                continue;
            }
            if (++listed > MaxListed)
            {
                break;
            }
            lines.AppendLine(directory.Name + "/");
        }
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            if (!this.Visible(file, ignore))
            {
                continue;
            }
            if (++listed > MaxListed)
            {
                lines.AppendLine($"(more than {MaxListed} entries; list a subfolder)");
                break;
            }
            lines.AppendLine(file.Name);
        }

        // "(empty)" also covers a folder whose entries are all hidden.
        return lines.Length == 0 ? "(empty)" : lines.ToString();
    }

    /// <summary>A file's text, optionally only some lines (both 1-based, inclusive; 1 and the last one by default).</summary>
    /// <remarks>
    /// • A missing file, or a file with credentials, throws.
    /// • Secret values that the text may still hold are hidden (<see cref="Redact"/>).
    /// • A long file comes back cut at MaxFileCharacters.
    /// </remarks>
    public string Read(string relative, int? startLine = null, int? endLine = null)
    {
        var path = this.Resolve(relative);

        if (!File.Exists(path))
        {
            throw new InvalidOperationException("There's no file " + relative + " in the project.");
        }

        if (IsSecret(path))
        {
            throw new InvalidOperationException(relative + " may hold secrets, so it isn't read.");
        }

        // The editor's copy is split by Lines, so its line endings don't matter; the disk copy is
        // read by lines as well.
        var current = openFiles?.Text(path); // the user's copy in the editor, which may differ from the disk

        var lines = current != null ? Lines(current) : File.ReadAllLines(path);
        // Both ends are clamped into the file. For a 10-line file, start 20 becomes 10, and end 5
        // with start 8 becomes 8. An empty file gives start 1 and end 1, and the loop's own bound
        // then reads nothing.
        var start = Math.Clamp(startLine ?? 1, 1, Math.Max(1, lines.Length));
        var end = Math.Clamp(endLine ?? lines.Length, start, Math.Max(start, lines.Length));
        var text = new StringBuilder();

        for (var number = start; number <= end && number <= lines.Length; number++)
        {
            // The limit counts the characters of lines kept so far, not their line breaks. The cut
            // notice tells the agent where to continue.
            if (text.Length + lines[number - 1].Length > MaxFileCharacters)
            {
                text.AppendLine($"(cut at line {number - 1} of {lines.Length}; read from line {number} for more)");

                break;
            }

            text.AppendLine(lines[number - 1]);
        }

        // Hiding runs after the cut, so a value on a kept line is always hidden.
        return Redact(text.ToString(), path);
    }

    /// <summary>Files whose text matches a regular expression, as "path:line: text" for each match (case-insensitive), up to a limit of results.</summary>
    public string Search(string pattern, string relative)
    {
        // An invalid pattern throws ArgumentException, which Run returns as an error message. The
        // timeout bounds each line's match, and a match that runs past it is returned the same way.
        var expression = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        var project = this.Resolve("");
        var folder = this.Resolve(relative);
        var matches = new StringBuilder();
        var found = 0;

        foreach (var file in this.Files(folder, this.Ignore()))
        {
            // The limit is in bytes, from the file's length on disk.
            if (file.Length > 2_000_000)
            {
                continue;               // too big to search
            }

            var number = 0;

            foreach (var line in File.ReadLines(file.FullName))
            {
                number++;

                // A NUL marks the file as binary. Reading stops there, but matches on earlier
                // lines are kept.
                if (line.Contains('\0'))
                {
                    break;              // binary; nothing useful to quote
                }

                if (expression.IsMatch(line))
                {
                    // Paths are relative to the project root, whichever folder was searched.
                    // Hiding follows the matched file's kind.
                    matches.AppendLine($"{Path.GetRelativePath(project, file.FullName).Replace('\\', '/')}:{number}: {Redact(line.Trim(), file.FullName)}");

                    if (++found >= MaxMatches)
                    {
                        return matches.AppendLine($"(stopped at {MaxMatches} matches)").ToString();
                    }
                }
            }
        }

        return found == 0 ? "No matches." : matches.ToString();
    }

    /// <summary>A text file of the project, as the user's copy of it when they have it open, optionally only some lines.</summary>
    public string ReadText(string fullPath, int? line = null, int? limit = null)
    {
        // The path is made relative first and then resolved again, so links, credentials folders
        // and .agentignore are checked as for any read.
        var relative = this.InProject(fullPath);
        var path = this.Resolve(relative);

        if (!File.Exists(path))
        {
            throw new InvalidOperationException("There's no file " + relative + " in the project.");
        }
        if (IsSecret(path))
        {
            throw new InvalidOperationException(relative + " may hold secrets, so it isn't read.");
        }

        var current = Current(path) ?? "";

        if (line is not null || limit is not null)
        {
            var lines = current.Split('\n');
            var first = Math.Clamp(line ?? 1, 1, Math.Max(1, lines.Length)) - 1;
            var count = Math.Clamp(limit ?? lines.Length, 0, lines.Length - first);
            current = string.Join('\n', lines, first, count);
        }

        // The length is checked after slicing, so a file too long to read whole can still be read
        // a range at a time.
        if (current.Length > MaxWrittenCharacters)
        {
            throw new InvalidOperationException($"{relative} is longer than {MaxWrittenCharacters:N0} characters; read it a number of lines at a time.");
        }

        return Redact(current, path);
    }

    /// <summary>Create or replace a text file of the project, given by its full path.</summary>
    /// <remarks>
    /// • Secret values were shown to the agent as ***; a line written back with *** gets the value it hid
    ///   (<see cref="WithSecrets"/>), and a write that would replace a secret with *** throws.
    /// </remarks>
    public string WriteText(string fullPath, string? content)
    {
        if (!Permissions.Allows(AgentAbilities.Edit))
        {
            throw new InvalidOperationException(NotAllowed);
        }

        var relative = this.InProject(fullPath);

        var path = this.ChangeTarget(relative);
        // A null content is left for WriteFile to reject with its own message. When there's no
        // current text, there's nothing to restore.
        if (content != null && this.Current(path) is { } existing)
        {
            content = WithSecrets(content, existing, path) ?? throw new InvalidOperationException($"{relative} has secret values that were shown to you as {Hidden}, and this would replace them with {Hidden}. " +
                "Leave the lines that hold them as they were, or tell the user what to change there.");
        }

        return WriteFile(relative, content);
    }

    /// <summary>
    /// The written text with each line that was shown with hidden secrets given back its value; null when a
    /// written line holds *** that can't be told apart from one such line.
    /// </summary>
    internal static string? WithSecrets(string written, string current, string path)
    {
        var shown = Redact(current, path);
        // When the file hides nothing, the written text goes through unchanged, *** and all.
        if (shown == current)
        {
            return written;   // nothing was hidden
        }

        var shownLines = shown.Split('\n');
        var currentLines = current.Split('\n');
        var hidden = new Dictionary<string, string?>();        // shown line → its value; null when not one value

        // Shown and current lines pair up by index only when hiding kept the line count, since a
        // JSON value with a line break inside becomes one line. When the counts differ nothing is
        // paired, so any new line holding *** makes the write throw.
        if (shownLines.Length == currentLines.Length)
        {
            for (var i = 0; i < shownLines.Length; i++)
            {
                if (shownLines[i] == currentLines[i])
                {
                    continue;
                }
                var key = shownLines[i].TrimEnd('\r');
                // Two lines can be shown the same way but hide different values, for example two
                // `password=***` lines with different passwords. Such a shown line is mapped to
                // null, so writing it back throws instead of guessing which value it stood for.
                hidden[key] = hidden.TryGetValue(key, out var restated) && restated != currentLines[i].TrimEnd('\r') ? null : currentLines[i].TrimEnd('\r');
            }
        }

        var writtenLines = written.Split('\n');
        // A written line that already exists word for word in the file is kept as it is, even with
        // *** in it. This covers text that really holds *** and lines that were never hidden.
        var offered = new HashSet<string>(currentLines.Select(l => l.TrimEnd('\r')));

        for (var i = 0; i < writtenLines.Length; i++)
        {
            var line = writtenLines[i].TrimEnd('\r');
            if (!line.Contains(Hidden, StringComparison.Ordinal) || offered.Contains(line))
            {
                continue;                                       // not a line shown with a secret
            }
            var value = hidden.GetValueOrDefault(line);
            if (value == null)
            {
                return null;                                    // the line wasn't shown with a secret, or stands for several values
            }
            // The written line's own trailing '\r' is kept: `line` is the trimmed form, so the
            // slice past its length is either "" or "\r".
            writtenLines[i] = value + writtenLines[i][line.Length..];
        }

        return string.Join('\n', writtenLines);
    }

    /// <summary>Start a program in a folder of the project (its root by default), when the user allows commands.</summary>
    public AgentCommand StartCommand(string program, IReadOnlyList<string> arguments, string? folder,
        IEnumerable<KeyValuePair<string, string>>? environment, int? outputLimit,
        bool askedAlready, CancellationToken cancellationToken)
    {
        if (!Permissions.Allows(AgentAbilities.Run))
        {
            throw new InvalidOperationException(NotAllowed);
        }

        var start = this.Resolve(string.IsNullOrEmpty(folder) ? "" : this.InProject(folder));

        if (!Directory.Exists(start))
        {
            throw new InvalidOperationException("There's no folder " + this.Relative(start) + " in the project.");
        }

        return this.Commands.Start(program, arguments, start, environment, outputLimit, askedAlready, cancellationToken);
    }

    /// <summary>A full path as a path relative to the project ('/'-separated, empty for the root); one outside it throws.</summary>
    public string InProject(string fullPath)
    {
        var root = Root ?? throw new InvalidOperationException("No project is open.");

        if (!Path.IsPathFullyQualified(fullPath))
        {
            throw new InvalidOperationException(fullPath + " isn't a full path.");
        }

        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(fullPath));

        // ".." on its own or followed by a separator means outside, but a name such as "..cache"
        // is inside. A rooted result means another drive.
        if (relative is ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new InvalidOperationException(fullPath + " is outside the project.");
        }

        return relative is "." ? "" : relative.Replace('\\', '/');
    }

    /// <summary>A text's lines, whatever its line endings; a final line ending doesn't make an empty last line.</summary>
    private static string[] Lines(string text)
    {
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        // For example, "a\nb\n" gives ["a", "b"], and "" gives no lines.
        return lines.Length == 0 || lines[^1].Length != 0 ? lines : lines[..^1];
    }

    /// <summary>Create or replace a text file of the open project.</summary>
    /// <remarks>
    /// • Missing folders are made.
    /// • A file that is open in the editor is changed in the editor, unsaved; the text keeps the file's line endings.
    /// </remarks>
    private string WriteFile(string relative, string? content)
    {
        if (content is null)
        {
            throw new InvalidOperationException("write_file needs the file's content.");
        }

        if (content.Length > MaxWrittenCharacters)
        {
            throw new InvalidOperationException($"That's more than {MaxWrittenCharacters:N0} characters; write a smaller file.");
        }

        var path = this.ChangeTarget(relative);

        var current = this.Current(path);
        var now = WithLineEndings(content, current);
        // Lines doesn't count a final line break, so "a\nb\n" is reported as 2 lines.
        var lines = Lines(now).Length;

        return this.Save(path, now, $"{(current is null ? "Created" : "Wrote")} {this.Relative(path)} ({lines} line{(lines == 1 ? "" : "s")})");
    }

    /// <summary>Replace the one place in a project file where old_text appears with new_text, both in the file's line endings.</summary>
    private string EditFile(string relative, string? oldText, string? newText)
    {
        var path = this.ChangeTarget(relative);
        var current = this.Current(path) ?? throw new InvalidOperationException("There's no file " + relative + " in the project; write_file creates one.");

        if (string.IsNullOrEmpty(oldText))
        {
            throw new InvalidOperationException("old_text can't be empty.");
        }

        // old_text and new_text take the file's line endings, so text the model wrote with "\n"
        // still matches a file that uses "\r\n".
        var old = WithLineEndings(oldText, current);
        var replacement = WithLineEndings(newText ?? "", current);
        var needle = current.IndexOf(old, StringComparison.Ordinal);

        if (needle < 0)
        {
            throw new InvalidOperationException("old_text isn't in " + relative + " as it is now. Read the file again.");
        }
        // Searching again from needle + 1 also finds overlapping matches: "aa" in "aaa" counts
        // twice and throws.
        if (current.IndexOf(old, needle + 1, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException("old_text appears more than once in " + relative + "; include more of the lines around it.");
        }

        var first = current.AsSpan(0, needle).Count('\n') + 1;
        var last = first + replacement.TrimEnd('\r', '\n').AsSpan().Count('\n');

        var where = replacement.Length == 0 ? $"removed at line {first}" : first == last ? $"line {first}" : $"lines {first}–{last}";

        return this.Save(path, current[..needle] + replacement + current[(needle + old.Length)..], $"Edited {this.Relative(path)} ({where})");
    }

    /// <summary>Delete a project file, unless it's open in the editor with unsaved changes.</summary>
    private string DeleteFile(string relative)
    {
        var path = this.ChangeTarget(relative);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("There's no file " + relative + " in the project.");
        }
        // The unsaved-changes check comes before the delete, so a file with unsaved work is never
        // removed. A file open but saved is deleted, and the result says it's still open.
        if (openFiles?.IsModified(path) ?? false)
        {
            throw new InvalidOperationException(relative + " is open in the editor with unsaved changes, so it isn't deleted.");
        }
        File.Delete(path);

        return "Deleted " + this.Relative(path) + "." + (openFiles?.Text(path) is null ? "" : " It's still open in the editor.");
    }

    /// <summary>The full path of a file an agent may change: not in a skipped folder or one that holds credentials,
    /// not .agentignore itself, not a file with secrets, not excluded by .agentignore and not a folder.</summary>
    private string ChangeTarget(string relative)
    {
        var path = this.Resolve(relative);
        var name = this.Relative(path);

        // Relative gives "." for the root itself.
        if (name is "." or "")
        {
            throw new InvalidOperationException("Give a file's path.");
        }

        var parts = name.Split('/');

        // Only the folders in the path are checked here; the file's own name goes through IsSecret
        // below. Unlike Resolve, every skipped folder counts, not just dot-folders.
        foreach (var folder in parts[..^1])
        {
            if (SkippedFolders.Contains(folder) || SecretFolders.Contains(folder))
            {
                throw new InvalidOperationException(relative + " is in " + folder + ", which agents don't change.");
            }
        }

        // Only the root's .agentignore is protected, since that's the one Ignore reads.
        if (parts.Length == 1 && parts[0].Equals(IgnoreFile, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(".agentignore says what agents may see, so agents don't change it.");
        }

        if (IsSecret(path))
        {
            throw new InvalidOperationException(relative + " may hold secrets, so it isn't changed.");
        }

        // Resolve stops at the first missing part, so a new file's full path is tested here as a
        // file.
        if (this.Ignore()(name, false))
        {
            throw new InvalidOperationException(relative + " is excluded by the project's .agentignore.");
        }

        if (Directory.Exists(path))
        {
            throw new InvalidOperationException(relative + " is a folder.");
        }

        return path;
    }

    /// <summary>A file's text as the editor has it, or as it is on disk; null when it doesn't exist.</summary>
    private string? Current(string path) => openFiles?.Text(path) ?? (File.Exists(path) ? File.ReadAllText(path) : null);

    /// <summary>A text in the line endings of another (unchanged when that one is null or has none).</summary>
    private static string WithLineEndings(string text, string? like) => like is null ? text
        : like.Contains("\r\n", StringComparison.Ordinal) ? text.ReplaceLineEndings("\r\n")
        : like.Contains('\n') ? text.ReplaceLineEndings("\n") : text;

    /// <summary>Save a file's new text: in the editor when it's open there, otherwise on disk, keeping a UTF-8 byte order mark it had.</summary>
    private string Save(string path, string text, string done)
    {
        // An open file is changed only in the editor and the disk copy isn't touched. Replace
        // returning false means the editor wouldn't take it.
        if (openFiles?.Text(path) is not null)
        {
            if (!openFiles.Replace(path, text))
            {
                throw new InvalidOperationException(this.Relative(path) + " is open read-only in the editor, so it isn't changed.");
            }

            return done + " in the editor, unsaved. The user can undo it there and saves it.";
        }

        // ChangeTarget never returns the root, so the path always has a parent folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Only an existing file that starts with the UTF-8 mark keeps it; new files are written
        // without one.
        var byteOrderMark = File.Exists(path) && File.ReadAllBytes(path) is [0xEF, 0xBB, 0xBF, ..];

        File.WriteAllText(path, text, new UTF8Encoding(byteOrderMark));

        return done + ".";
    }

    /// <summary>Every visible file under a folder, searched depth-first.</summary>
    private IEnumerable<FileInfo> Files(string folder, Func<string, bool, bool> ignore)
    {
        // Depth-first with a stack: a folder's files come before its subfolders, and subfolders
        // are popped in reverse order of enumeration.
        var pending = new Stack<DirectoryInfo>([new DirectoryInfo(folder)]);

        while (pending.Count > 0)
        {
            var current = pending.Pop();

            foreach (var file in current.EnumerateFiles())
            {
                if (this.Visible(file, ignore))
                {
                    yield return file;
                }
            }
            foreach (var directory in current.EnumerateDirectories())
            {
                if (this.Visible(directory, ignore))
                {
                    pending.Push(directory);
                }
            }
        }
    }

    /// <summary>Whether an entry is shown to an agent: not a link, not a skipped or credentials folder, not a secret file, not ignored.</summary>
    private bool Visible(FileSystemInfo entry, Func<string, bool, bool> ignore)
    {
        var folder = entry is DirectoryInfo;

        // Folders are tested against the folder sets and files against the secret name patterns.
        // Links are left out either way, so they're never descended into.
        if (IsLink(entry) || (folder ? SkippedFolders.Contains(entry.Name) || SecretFolders.Contains(entry.Name) : IsSecret(entry.FullName)))
        {
            return false;
        }

        return !ignore(this.Relative(entry.FullName), folder);
    }

    /// <summary>A filesystem link or reparse point: never followed, since a link inside the project may lead out of it.</summary>
    private static bool IsLink(FileSystemInfo entry) => entry.Attributes.HasFlag(FileAttributes.ReparsePoint) && entry.LinkTarget != null;

    /// <summary>A full path relative to the project, '/'-separated.</summary>
    private string Relative(string full) => Path.GetRelativePath(Path.GetFullPath(this.Root ?? ""), full).Replace('\\', '/');

    /// <summary>The full path of a path relative to the project.</summary>
    /// <remarks>A path outside the project, through a link, into a folder that holds credentials or a skipped dot-folder,
    /// or excluded by .agentignore, throws.</remarks>
    public string Resolve(string relative)
    {
        var root = Path.GetFullPath(this.Root ?? throw new InvalidOperationException("No project is open."))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Leading slashes are dropped so "/src" counts as relative; a rooted second argument would
        // make Path.Combine discard the root. A null path means the root.
        relative = (relative ?? "").Trim().TrimStart('/', '\\');
        var target = Path.GetFullPath(Path.Combine(root, relative)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var comparer = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

        // Comparing against root plus a separator stops a sibling such as C:\proj2 from passing as
        // inside C:\proj. Names compare case-sensitively only on Linux.
        if (!target.Equals(root, comparer) && !target.StartsWith(root + Path.DirectorySeparatorChar, comparer))
        {
            throw new InvalidOperationException(relative + " is outside the project.");
        }

        var ignore = this.Ignore();
        var current = root;  var parts = target.Length > root.Length ? target[(root.Length + 1)..].Split(Path.DirectorySeparatorChar) : [];

        for (var i = 0; i < parts.Length; i++)
        {
            current = Path.Combine(current, parts[i]);
            FileSystemInfo entry = Directory.Exists(current) ? new DirectoryInfo(current) : new FileInfo(current);

            // Once a part doesn't exist, nothing deeper can be a link or a folder, so a path for a
            // new file is checked only as far as it exists.
            if (!entry.Exists)
            {
                break;          // the rest doesn't exist yet
            }
            if (IsLink(entry))
            {
                throw new InvalidOperationException(relative + " goes through a link (" + parts[i] + "), which isn't followed: it could lead outside the project.");
            }
            if (entry is DirectoryInfo && SecretFolders.Contains(parts[i]))
            {
                throw new InvalidOperationException(relative + " is in a folder that holds credentials (" + parts[i] + "), so it isn't read.");
            }
            // Only skipped folders starting with '.' block a path. Folders such as bin or obj are
            // left out of listings and searches but can still be read by name.
            if (entry is DirectoryInfo && SkippedFolders.Contains(parts[i]) && parts[i].StartsWith('.'))
            {
                throw new InvalidOperationException(relative + " is in " + parts[i] + ", which isn't read.");
            }
            // Every existing prefix is tested, so a folder excluded by .agentignore blocks
            // everything below it.
            if (ignore(string.Join('/', parts[..(i + 1)]), entry is DirectoryInfo))
            {
                throw new InvalidOperationException(relative + " is excluded by the project's .agentignore.");
            }
        }

        return target;
    }

    /// <summary>The project's .agentignore, parsed each time the project is consulted (it may have changed).</summary>
    private Func<string, bool, bool> Ignore()
    {
        // With no project or no .agentignore, nothing is excluded. The file is read on each call,
        // so edits to it apply at once.
        var file = this.Root is { } here ? Path.Combine(here, IgnoreFile) : null;

        if (file is null || !File.Exists(file))
        {
            return (_, _) => false;
        }

        var patterns = ParseIgnore(File.ReadAllLines(file));

        return (relative, directory) => IsIgnored(patterns, relative, directory);
    }

    /// <summary>A project's .agentignore text as patterns, the way .gitignore reads them: a trailing '/' matches folders only, a '/' inside matches the whole path.</summary>
    internal static IReadOnlyList<(string Pattern, bool FolderOnly, bool Whole)> ParseIgnore(IEnumerable<string> lines) => [.. lines
        .Select(l => l.Trim())
        .Where(l => l.Length > 0 && !l.StartsWith('#'))
        .Select(l => l.Replace('\\', '/'))
        .Select(l => (Pattern: l.TrimEnd('/').TrimStart('/'), FolderOnly: l.EndsWith('/'), Whole: l.TrimEnd('/').Contains('/')))
        .Where(p => p.Pattern.Length > 0)];

    /// <summary>Whether a path relative to the project, or any folder it's in, matches one of the patterns.</summary>
    internal static bool IsIgnored(IReadOnlyList<(string Pattern, bool FolderOnly, bool Whole)> patterns, string relative, bool directory)
    {
        var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);

        for (var i = 0; i < parts.Length; i++)
        {
            // Every folder in the path is a folder. The last part is one only when the caller says
            // so, which decides whether folder-only patterns apply to it.
            var isFolder = i < parts.Length - 1 || directory;
            var path = string.Join('/', parts[..(i + 1)]);

            foreach (var (pattern, folderOnly, whole) in patterns)
            {
                if (folderOnly && !isFolder)
                {
                    continue;
                }
                // Whole patterns are compared with the path so far, others with the single name:
                // "secret" excludes a/secret/b.txt at its second part.
                if (FileSystemName(pattern, whole ? path : parts[i]))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>A file's text as it may go to a model as context: with secrets hidden, or withheld with the reason why.</summary>
    public (string? Text, string? Withheld) ForContext(string? path, string text)
    {
        if (path != null && Withheld(path) is { } reason)
        {
            return (null, reason);
        }

        // Without a path only the connection-string and JSON rules apply, since an empty extension
        // matches no file kind.
        return (Redact(text, path ?? ""), null);
    }

    /// <summary>Why a file's text isn't given to a model, or null when it may be.</summary>
    private string? Withheld(string path)
    {
        if (IsSecret(path))
        {
            return "it may hold secrets";
        }

        var full = Path.GetFullPath(path);
        // Every folder of the full path counts, even above the project, so a file in a credentials
        // folder outside the project is withheld too.
        var folders = Path.GetDirectoryName(full)?.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar]) ?? [];

        if (folders.Any(SecretFolders.Contains))
        {
            return "it's in a folder that holds credentials";
        }

        if (this.Root is { } here)
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(here), full);

            // .agentignore applies only to files inside the project.
            if (relative is not ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !Path.IsPathRooted(relative) && this.Ignore()(relative.Replace('\\', '/'), false))
            {
                return "the project's .agentignore excludes it";
            }
        }

        return null;
    }

    /// <summary>Whether a file's name says it holds credentials.</summary>
    public static bool IsSecret(string path)
    {
        var name = Path.GetFileName(path);

        return SecretPatterns.Any(pattern => FileSystemName(pattern, name));
    }

    /// <summary>A text with the secret values it may hold replaced by ***: in connection strings and JSON everywhere,
    /// in settings and XML files by their kind.</summary>
    internal static string Redact(string text, string path)
    {
        // The quote or semicolon before the key is kept, so "Server=x;Password=abc;" becomes
        // "Server=x;Password=***;". A value starting with a quote is left alone.
        text = ConnectionStringSecret().Replace(text, m => m.Groups[1].Value + m.Groups[2].Value + "=" + Hidden);
        text = JsonSecret().Replace(text, m => m.Groups[1].Value + Hidden + '"');

        var type = Path.GetExtension(path).ToLowerInvariant();

        if (SettingsExtensions.Contains(type) || Path.GetFileName(path).Equals("gradle.properties", StringComparison.OrdinalIgnoreCase))
        {
            text = SettingSecret().Replace(text, m => m.Groups[1].Value + Hidden);
        }

        if (XmlExtensions.Contains(type))
        {
            text = XmlAttributeSecret().Replace(text, m => m.Groups[1].Value + Hidden + m.Groups[3].Value);
            text = XmlElementSecret().Replace(text, m => m.Groups[1].Value + Hidden + m.Groups[3].Value);
        }

        return text;
    }

    [GeneratedRegex(@"([""';]\s*)(password|pwd|user ?password|accountkey|sharedaccesskey|access ?key)\s*=\s*(?![""'])[^;""'\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex ConnectionStringSecret();

    [GeneratedRegex(@"(""" + SecretName + @"""\s*:\s*"")[^""]*""", RegexOptions.IgnoreCase)]
    private static partial Regex JsonSecret();

    /// <summary>
    /// The whole rest of the line after the key is hidden, but an empty value such as "password="
    /// is left as it is.
    /// </summary>
    [GeneratedRegex(@"(?m)^(\s*[""']?" + SecretName + @"[""']?\s*[:=]\s*)(?![ \t]*\r?$)[^\r\n]*", RegexOptions.IgnoreCase)]
    private static partial Regex SettingSecret();

    [GeneratedRegex(@"(\b" + SecretName + @"\s*=\s*"")([^""]*)("")", RegexOptions.IgnoreCase)]
    private static partial Regex XmlAttributeSecret();

    /// <summary>
    /// The closing tag must repeat the opening name, so &lt;Password&gt;x&lt;/Password&gt; becomes
    /// &lt;Password&gt;***&lt;/Password&gt;.
    /// </summary>
    [GeneratedRegex("(<(" + SecretName + @")>)[^<]*(</\2>)", RegexOptions.IgnoreCase)]
    private static partial Regex XmlElementSecret();

    /// <summary>Whether a name matches a shell-style pattern, case-insensitive.</summary>
    private static bool FileSystemName(string pattern, string name) => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true);

    #region The tools a model is offered

    /// <summary>
    /// A key only has to contain one of these words, as in DB_PASSWORD, client_secret or
    /// storage.accountKey.
    /// </summary>
    private const string SecretName = "[\\w.-]*(?:password|passwd|pwd|secret|token|api[_-]?key|access[_-]?key|private[_-]?key|account[_-]?key|sharedaccesskey|connectionstring)[\\w.-]*";

    /// <summary>Extensions of settings files, whose secret keys' values are hidden.</summary>
    private static readonly string[] SettingsExtensions = [".properties", ".ini", ".cfg", ".conf", ".toml", ".yaml", ".yml"];
    private static readonly string[] XmlExtensions = [".config", ".xml", ".pubxml", ".csproj", ".vbproj", ".props", ".targets", ".plist"];

    /// <summary>What a change or a command gets back when the user hasn't allowed it.</summary>
    public const string NotAllowed = "Changes aren't allowed now: the user hasn't unlocked them in Agent Explorer, or the time they allowed is up. " +
        "Don't try another way; show the change instead and say where it goes.";

    /// <summary>The tools that change the project, each with the ability the user must allow for it.</summary>
    public static IReadOnlyList<(AgentAbilities Ability, (string Name, string Description, IReadOnlyDictionary<string, object> Parameters, string[] Required) Definition)> ChangeDefinitions { get; } =
    [
        (AgentAbilities.Edit, ("write_file", "Create a text file in the open project, or replace a file's whole text. For a change to part of a file, use edit_file. " +
            "Files that hold secrets, build output, dependencies, version control, what .agentignore excludes and .agentignore itself can't be written. " +
            "A file open in the editor is changed there, unsaved.",
            new Dictionary<string, object> { ["path"] = new { type = "string", description = "File relative to the project root; missing folders are created." },
                ["content"] = new { type = "string", description = "The file's whole text." } }, ["path", "content"])),

        (AgentAbilities.Edit, ("edit_file", "Change part of a text file of the open project: old_text is replaced by new_text. old_text must appear in the file exactly once, " +
            "as it is now (include lines around it to make it unique); read the file first. A file open in the editor is changed there, unsaved.",
            new Dictionary<string, object> { ["path"] = new { type = "string", description = "File relative to the project root." },
                ["old_text"] = new { type = "string", description = "The text to replace, exactly as it is in the file." },
                ["new_text"] = new { type = "string", description = "What it becomes; empty to remove it." } }, ["path", "old_text", "new_text"])),

        (AgentAbilities.Delete, ("delete_file", "Delete a file of the open project (not a folder). A file open in the editor with unsaved changes isn't deleted.",
            new Dictionary<string, object> { ["path"] = new { type = "string", description = "File relative to the project root." } }, ["path"])),

        (AgentAbilities.Run, ("run_command", "Run a command in the open project's root folder, through the system's shell (cmd on Windows, sh elsewhere), " +
            "as a build, a test run or a script. The user may be asked before it runs. It gets no input; its output and exit code come back, cut at " +
            $"{30_000:N0} characters. It's stopped at its timeout ({AgentCommands.DefaultTimeout.TotalSeconds:0} seconds unless asked for longer, " +
            $"at most {AgentCommands.MaxTimeout.TotalSeconds:0}). Run only what the user's request needs.",
            new Dictionary<string, object> { ["command"] = new { type = "string", description = "The command line, as typed in the shell." },
                ["timeout_seconds"] = new { type = "integer", description = $"How long it may take, in seconds (optional; at most {AgentCommands.MaxTimeout.TotalSeconds:0})." } }, ["command"])),
    ];

    /// <summary>The reading tools, always offered.</summary>
    public static IReadOnlyList<(string Name, string Description, IReadOnlyDictionary<string, object> Parameters, string[] Required)> Definitions { get; } =
    [
        ("list_files", "List the files and folders in a folder of the open project (relative path; empty for the project's root). " +
            "Build output, dependencies, version control, links and files that hold secrets are left out.", new Dictionary<string, object>
        {
            ["path"] = new { type = "string", description = "Folder relative to the project root; empty for the root." }
        }, Array.Empty<string>()),
        ("read_file", "Read a text file of the open project, optionally only some lines. Long files are cut; ask for a line range to read more. " +
            "Secret values (passwords, keys) show as ***.", new Dictionary<string, object>
        {
            ["path"] = new { type = "string", description = "File relative to the project root." },
            ["start_line"] = new { type = "integer", description = "First line to read, 1-based (optional)." },
            ["end_line"] = new { type = "integer", description = "Last line to read (optional)." }
        }, ["path"]),
        ("search_files", "Search the open project's text files for a regular expression (case-insensitive). Returns matching lines with their file and line number; " +
            "secret values show as ***.", new Dictionary<string, object>
        {
            ["pattern"] = new { type = "string", description = ".NET regular expression to look for." },
            ["path"] = new { type = "string", description = "Folder to search, relative to the project root; empty for all of it (optional)." }
        }, ["pattern"]),
    ];

    /// <summary>
    /// The ability is checked on every call, so a permission that ran out stops the change before
    /// it starts.
    /// </summary>
    private (string Text, bool IsError) Change(AgentAbilities ability, Func<string> change)
    {
        if (!Permissions.Allows(ability))
        {
            return (NotAllowed, true);
        }

        return (change(), false);
    }
    #endregion
}
