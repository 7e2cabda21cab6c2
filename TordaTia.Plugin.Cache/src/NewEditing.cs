namespace TordaTia.Plugin.Cache;

using System.Globalization;
using System.Text;

internal abstract record NewKey
{
    public sealed record String(string Value) : NewKey;

    public sealed record Hash(string Field, string Value) : NewKey;

    public sealed record List(string Item) : NewKey;

    public sealed record Set(string Member) : NewKey;

    public sealed record SortedSet(string Member, double Score) : NewKey;

    public sealed record Stream(IReadOnlyList<(string Field, string Value)> Fields) : NewKey;
}

/// <summary>The pure rules behind the editing dialogs — which column a type is filled in through, and how a score, a lifetime or a stream entry is read — kept Avalonia-free so they can be tested on their own.</summary>
internal static class CacheEditing
{
    /// <summary>The column of a key's value grid that "New Key" fills in — the second one (the field, item or member being added), or <c>-1</c> when the type has no such column.</summary>
    public static int EditableColumn(string type) => type is "hash" or "list" or "zset" ? 1 : -1;

    /// <summary>The captions for the add and the remove of a type's members, or <c>null</c> when the type can't be edited here.</summary>
    public static (string AddLabel, string RemoveLabel)? Actions(string type) => type switch
    {
        "hash"   => ("Add Field", "Remove Field"),
        "list"   => ("Append", "Remove Item"),
        "set"    => ("Add Member", "Remove Member"),
        "zset"   => ("Add Member", "Remove Member"),
        "stream" => ("Add Entry", "Remove Entry"),
        _ => null
    };

    /// <summary>A sorted-set score as typed — a number, or <c>+inf</c>/<c>-inf</c>/<c>inf</c> for the infinities, in any case. <c>null</c> when the text isn't one of those, which is what tells the dialog to ask again.</summary>
    public static double? Score(string text)
    {
        var trimmed = (text ?? "").Trim();

        switch (trimmed.ToLowerInvariant())
        {
            case "inf":
            case "+inf": return double.PositiveInfinity;
            case "-inf": return double.NegativeInfinity;
        }

        // Invariant parsing accepts NaN, which is no usable score, so it is turned away.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var score) && !double.IsNaN(score)
            ? score
            : null;
    }

    /// <summary>A key's lifetime as typed — seconds, or a figure carrying a unit (<c>15m</c>, <c>2h</c>, <c>7d</c>) — and the message to put in front of the user when it doesn't parse. Blank, <c>none</c> or <c>never</c> reads as no expiry, which is <c>null</c> with no message.</summary>
    public static (TimeSpan? Expiry, string? Error) Expiry(string text)
    {
        var trimmed = (text ?? "").Trim().ToLowerInvariant();

        if (trimmed is "" or "none" or "never") return (null, null);

        // The last character picks the unit, and a bare figure counts as seconds, so 2h gives 7200
        // s and 90 gives 90 s.
        var unit = trimmed[^1] switch { 's' => 1, 'm' => 60, 'h' => 3600, 'd' => 86400, _ => 0 };
        var digits = unit == 0 ? trimmed : trimmed[..^1].TrimEnd();

        // NumberStyles.None refuses signs and decimals such as 1.5h, and zero is refused too.
        return long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var amount) && amount > 0
            ? (TimeSpan.FromSeconds(amount * Math.Max(unit, 1)), null)
            : (null, "Enter a number of seconds (or 15m, 2h, 7d), or leave it blank for no expiry.");
    }

    /// <summary>A stream entry as its fields — <c>name=address city=Paris</c>, with a quoted value keeping its spaces. The error is there, rather than an empty entry, when a field has no name, a quote is left open or no field is given.</summary>
    public static (IReadOnlyList<(string Field, string Value)> Entry, string? Error) StreamEntry(string text)
    {
        var fields = new List<(string Field, string Value)>();
        var raw = text ?? "";
        var i = 0;

        while (i < raw.Length)
        {
            if (char.IsWhiteSpace(raw[i])) { i++; continue; }

            var token = new StringBuilder();
            var equals = -1;

            while (i < raw.Length && !char.IsWhiteSpace(raw[i]))
            {
                var ch = raw[i++];

                if (ch is '"' or '\'')
                {
                    var closed = false;

                    while (i < raw.Length)
                    {
                        var inner = raw[i++];

                        if (inner == ch) { closed = true; break; }

                        // Only double quotes take backslash escapes; single-quoted text is copied
                        // as typed.
                        if (ch == '"' && inner == '\\' && i < raw.Length)
                        {
                            var escaped = raw[i++];
                            token.Append(escaped is 'n' ? '\n' : escaped is 't' ? '\t' : escaped);
                            continue;
                        }

                        token.Append(inner);
                    }

                    // An open quote discards the fields already read, not just the last one.
                    if (!closed) return ((IReadOnlyList<(string, string)>)[], "A quote isn't closed.");

                    // The token goes on after a closing quote, so city="New York" stays one field.
                    continue;
                }

                // Only the first '=' outside quotes splits the token, so a=b=c gives field a and
                // value b=c, and "x=y"=z keeps x=y as the field.
                if (ch == '=' && equals < 0) equals = token.Length;

                token.Append(ch);
            }

            var piece = token.ToString();

            // When every '=' sat inside quotes, the first one still splits, so "a=b" reads as
            // field a, value b.
            if (equals < 0) equals = piece.IndexOf('=');
            // Zero means an empty field name, as in =v; a token with no '=' at all is also
            // refused.
            if (equals <= 0) return ((IReadOnlyList<(string, string)>)[], piece + " isn't field=value.");

            fields.Add((piece[..equals], piece[(equals + 1)..]));
        }

        return fields.Count != 0
            ? ((IReadOnlyList<(string, string)>)fields, null)
            : ((IReadOnlyList<(string, string)>)[], "Enter the entry's fields as field=value, separated by spaces.");
    }
}
