namespace TordaTia.Studio.Services.Git;

/// <summary>
/// Parsers for the Git CLI's porcelain output. Deliberately free
/// of IO and Process and of every Avalonia type, each takes the output text and
/// returns data, so every interesting format decision lives here, readable and
/// guarded.
/// </summary>
internal sealed record GitCommit(string Hash, string ShortHash, string Author, string Email, DateTimeOffset Time, string Subject, string Path, string? OldPath, char Change)
{
    /// <summary>Parses the format-delimited log back into
    /// records. The delimiters are control characters Git does not
    /// allow in fields; NUL between entries would collide with
    /// rename separators, these never do.
    /// </summary>
    public static List<GitCommit> ParseLog(string output)
    {
        List<GitCommit> commits = [];
        // Splitting on the record separator leaves an empty piece before the first entry, which
        // RemoveEmptyEntries drops.
        foreach (string record in output.Split('\u001E', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] lines = record.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (lines.Length == 0)
            {
                continue;
            }

            // The last line after the header holds the change: the status,
            // a tab, then the path; a rename or copy carries the original
            // path before the new one.
            string[] fields = lines[0].Split('\u001F');
            // The header needs at least six fields, and the fifth must be Unix seconds.
            if (fields.Length < 6 || !long.TryParse(fields[4], out long time))
            {
                continue;
            }
            // Skip(1) keeps the header from ever being read as the change line; with no change
            // line, Path becomes "" and Change becomes 'M'.
            string[] raw = lines.Skip(1).LastOrDefault()?.Split('\t') ?? [];

            // For "R100\told\tnew", Path is "new", OldPath is "old" and Change is 'R'.
            commits.Add(new GitCommit(
                fields[0], fields[1], fields[2], fields[3],
                DateTimeOffset.FromUnixTimeSeconds(time).ToLocalTime(),
                string.Join('\u001F', fields[5..]),
                raw.Length >= 2 ? raw[^1] : "",
                raw.Length >= 3 ? raw[1] : null,
                raw.Length >= 1 && raw[0].Length > 0 ? raw[0][0] : 'M'));
        }
        return commits;
    }

    /// <summary>A short relative time for the list, "now" clock-injected.
    /// so the formatting is testable without waiting on the wall clock.
    /// </summary>
    public static string Age(DateTimeOffset time, DateTimeOffset now)
    {
        static string Plural(int count, string unit) => $"{count} {unit}{(count == 1 ? "" : "s")} ago";

        // A time in the future gives a negative span and so reads "just now".
        TimeSpan span = now - time;
        if (span.TotalMinutes < 1)
        {
            return "just now";
        }
        if (span.TotalHours < 1)
        {
            // The value is truncated, so 59.9 minutes reads "59 minutes ago" and 90 minutes would
            // read "1 hour ago".
            return Plural((int)span.TotalMinutes, "minute");
        }
        if (span.TotalDays < 1)
        {
            return Plural((int)span.TotalHours, "hour");
        }
        // From 30 days on, a calendar date replaces the relative age.
        if (span.TotalDays < 30)
        {
            return Plural((int)span.TotalDays, "day");
        }
        return time.ToLocalTime().ToString("yyyy-MM-dd");
    }
}

/// <summary>One changed file with its kind: staged and unstaged work
/// are both present, one path can appear in both lists at once (its
/// staged and unstaged states differ) the panel shows them as the
/// two groups Git itself distinguishes.
/// </summary>
internal sealed record GitChange(string Path, GitChangeKind Kind, bool Staged, string? OriginalPath = null)
{
    /// <summary>The single display letter for the row, M A D R C T U, and ! for anything else such as a conflict.</summary>
    public string Letter => Kind switch
    {
        GitChangeKind.Modified => "M",
        GitChangeKind.Added => "A",
        GitChangeKind.Deleted => "D",
        GitChangeKind.Renamed => "R",
        GitChangeKind.Copied => "C",
        GitChangeKind.TypeChanged => "T",
        GitChangeKind.Untracked => "U",
        _ => "!",
    };
}

/// <summary>The whole repository picture: where HEAD is, what
/// differs, what Git ignores; every path is resolved to a full path
/// under the repository root, ignored folders keep a trailing separator.
/// </summary>
internal sealed record GitStatus(
    string Root,
    string? Branch,
    string? Commit,
    string? Upstream,
    int Ahead,
    int Behind,
    IReadOnlyList<GitChange> Staged,
    IReadOnlyList<GitChange> Unstaged,
    IReadOnlyList<string> Ignored)
{
    /// <summary>Whether HEAD points at a commit yet.</summary>
    public bool HasCommits => Commit is not null;

    /// <summary>Parses "git status --porcelain=v2 -z --branch --ignored".
    /// paths come NUL-ended and Git neither quotes nor escapes them
    /// (unlike the default porcelain v1, which this build avoids
    /// exactly because of that), renames carry the new path in the
    /// change record followed by the original.
    /// </summary>
    public static GitStatus Parse(string root, string output)
    {
        string? branch = null;
        string? commit = null;
        string? upstream = null;
        int ahead = 0;
        int behind = 0;
        List<GitChange> staged = [];
        List<GitChange> unstaged = [];
        List<string> ignored = [];

        string[] records = output.Split('\0');
        for (int i = 0; i < records.Length; i++)
        {
            string record = records[i];
            // This skips the empty piece after the final NUL and guarantees that record[2..] is
            // valid for "? path" and "! path".
            if (record.Length < 2)
            {
                continue;
            }

            switch (record[0])
            {
                case '#':
                    // Limiting the split to three parts keeps the value whole, so "# branch.ab +2
                    // -1" yields "+2 -1".
                    string[] header = record.Split(' ', 3);
                    if (header.Length < 3)
                    {
                        break;
                    }
                    switch (header[1])
                    {
                        case "branch.oid":
                            // A repository with no commit yet reports "(initial)", which makes
                            // HasCommits false.
                            commit = header[2] == "(initial)" ? null : header[2];
                            break;
                        case "branch.head":
                            branch = header[2] == "(detached)" ? null : header[2];
                            break;
                        case "branch.upstream":
                            upstream = header[2];
                            break;
                        case "branch.ab":
                            string[] drift = header[2].Split(' ');
                            if (drift.Length == 2)
                            {
                                // "+2 -1" gives ahead 2 and behind 1; a failed parse leaves the
                                // count at 0.
                                _ = int.TryParse(drift[0].TrimStart('+'), out ahead);
                                _ = int.TryParse(drift[1].TrimStart('-'), out behind);
                            }
                            break;
                    }
                    break;
                case '1':
                    // Eight fields come before the path, and the limit of nine keeps any spaces
                    // inside the path.
                    string[] ordinary = record.Split(' ', 9);
                    if (ordinary.Length == 9)
                    {
                        AddChange(ordinary[1], Resolve(ordinary[8], root), null);
                    }
                    break;
                case '2':
                    // Nine fields come before the path, and the limit of ten keeps any spaces
                    // inside the path.
                    string[] renamed = record.Split(' ', 10);
                    // The original path of a rename or copy arrives as the next NUL-separated
                    // record, so it is consumed here even when the record is malformed; otherwise
                    // it would be parsed as a record of its own.
                    string? source = i + 1 < records.Length ? records[++i] : null;
                    if (renamed.Length == 10)
                    {
                        AddChange(renamed[1], Resolve(renamed[9], root), source is null ? null : Resolve(source, root));
                    }
                    break;
                case 'u':
                    // Ten fields come before the path, and the limit of eleven keeps any spaces
                    // inside the path.
                    string[] unmerged = record.Split(' ', 11);
                    if (unmerged.Length == 11)
                    {
                        // A conflict goes only to the unstaged list, whatever its two letters say.
                        unstaged.Add(new GitChange(Resolve(unmerged[10], root), GitChangeKind.Conflicted, false));
                    }
                    break;
                case '?':
                    unstaged.Add(new GitChange(Resolve(record[2..], root), GitChangeKind.Untracked, false));
                    break;
                case '!':
                    string ignoredPath = record[2..];
                    // The trailing slash is stripped before resolving and the platform separator
                    // is appended, so an ignored folder ends in exactly one separator.
                    ignored.Add(ignoredPath.EndsWith('/')
                        ? Resolve(ignoredPath.TrimEnd('/'), root) + Path.DirectorySeparatorChar
                        : Resolve(ignoredPath, root));
                    break;
            }
        }
        return new GitStatus(root, branch, commit, upstream, ahead, behind, staged, unstaged, ignored);

        // Git always writes '/', so it is converted before the path is combined with the root and
        // normalised.
        static string Resolve(string relative, string root) => Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));

        void AddChange(string xy, string path, string? original)
        {
            if (xy.Length != 2)
            {
                return;
            }
            // A '.' on either side maps to no kind and adds nothing, so ".M" lands only in
            // unstaged, while "MM" lands in both lists.
            if (Kind(xy[0]) is { } index)
            {
                staged.Add(new GitChange(path, index, true, original));
            }
            if (Kind(xy[1]) is { } work)
            {
                unstaged.Add(new GitChange(path, work, false, original));
            }
        }
    }

    /// <summary>The change a two-letter status pair's single letter stands for.</summary>
    internal static GitChangeKind? Kind(char code) => code switch
    {
        'M' => GitChangeKind.Modified,
        'A' => GitChangeKind.Added,
        'D' => GitChangeKind.Deleted,
        'R' => GitChangeKind.Renamed,
        'C' => GitChangeKind.Copied,
        'T' => GitChangeKind.TypeChanged,
        _ => null,
    };
}
