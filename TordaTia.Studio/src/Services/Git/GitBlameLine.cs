namespace TordaTia.Studio.Services.Git;

/// <summary> The commit that last changed a line, read from `git blame`. </summary>
internal sealed record GitBlameLine(string Hash, string Author, DateTimeOffset Time, string Summary)
{
    /// <summary> A line with no commit behind it yet: git gives such lines the all-zero hash. </summary>
    public bool IsUncommitted => Hash.All(c => c == '0');

    /// <summary> The conventional seven characters, enough to identify a commit, and what the margin shows. </summary>
    public string ShortHash => Hash[..Math.Min(7, Hash.Length)];

    /// <summary> Reads `git blame` porcelain output: a header per line, the details the first time a commit appears, and the line's content after a tab. </summary>
    public static List<GitBlameLine> Parse(string output)
    {
        List<GitBlameLine> lines = [];
        // Porcelain output gives a commit's details only the first time its hash appears, so they
        // are cached per hash for the later lines.
        Dictionary<string, (string Author, long Time, string Offset, string Summary)> seen = [];
        string? hash = null;
        string author = "";
        string offset = "+0000";
        long time = 0;
        string summary = "";
        // A trailing newline leaves an empty last entry. It has key "" and falls to the default
        // case.
        foreach (string raw in output.Split('\n'))
        {
            if (raw.StartsWith('\t'))
            {
                if (hash is not null)
                {
                    // The first content line of a commit stores the details read since its header.
                    if (!seen.TryGetValue(hash, out var known))
                    {
                        known = (author, time, offset, summary);
                        seen[hash] = known;
                    }
                    // A content line with no header before it is skipped.
                    lines.Add(new GitBlameLine(hash, known.Author, ToTime(known.Time, known.Offset), known.Summary));
                }
                continue;
            }
            int space = raw.IndexOf(' ');
            string key = space < 0 ? raw : raw[..space];
            string value = space < 0 ? "" : raw[(space + 1)..];
            // A header starts with a 40-digit hex hash; no detail key such as "author" can match
            // that.
            if (key.Length == 40 && key.All(Uri.IsHexDigit))
            {
                hash = key;
                if (seen.ContainsKey(hash)) continue; // a repeat: the details that already arrived are stored under this hash
                (author, time, offset, summary) = ("", 0, "+0000", "");
                continue;
            }
            switch (key)
            {
                case "author": author = value; break;
                // An unreadable time leaves 0, the Unix epoch.
                case "author-time": long.TryParse(value, out time); break;
                case "author-tz": offset = value; break;
                case "summary": summary = value; break;
                default: break; // filename, previous, committer: detail the margin does not show
            }
        }
        return lines;
    }

    /// <summary> Git's author times carry their own UTC offset ("+1000"): applying it keeps "3 days ago" right across time zones. </summary>
    private static DateTimeOffset ToTime(long seconds, string offset)
    {
        DateTimeOffset time = DateTimeOffset.FromUnixTimeSeconds(seconds);
        // "+1000" gives +10:00 and "-0530" gives -05:30. Any other shape leaves the time in UTC.
        return offset.Length == 5 && int.TryParse(offset[1..3], out int hours) && int.TryParse(offset[3..], out int minutes)
            ? time.ToOffset((offset[0] == '-' ? -1 : 1) * new TimeSpan(hours, minutes, 0))
            : time;
    }
}
