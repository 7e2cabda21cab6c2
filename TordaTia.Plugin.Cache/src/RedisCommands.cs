using System.Globalization;
using System.Text;
using StackExchange.Redis;

namespace TordaTia.Plugin.Cache;

/// <summary>What a command window needs to know of Redis commands: whether one changes data, and how its answer
/// reads, as redis-cli writes it.</summary>
internal static class RedisCommands
{
    /// <summary>
    /// Whether <paramref name="command"/> changes data, from its COMMAND INFO flags: a <c>write</c> command does, and so
    /// does one that <c>may_replicate</c> (a script, a function) — except PUBLISH, which replicates a message and
    /// stores nothing. A command the server gives no flags for changes nothing known.
    /// </summary>
    public static bool ChangesData(IReadOnlyList<string> command, IReadOnlyList<string> flags)
    {
        if (flags.Contains("write", StringComparer.OrdinalIgnoreCase))
            return true;
        var name = command.Count > 0 ? command[0] : "";
        return flags.Contains("may_replicate", StringComparer.OrdinalIgnoreCase)
            && !name.Equals("PUBLISH", StringComparison.OrdinalIgnoreCase) && !name.Equals("SPUBLISH", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>An answer as redis-cli shows it: <c>OK</c>, <c>(integer) 3</c>, <c>"text"</c>, <c>(nil)</c>, and arrays
    /// numbered <c>1) …</c>, nested ones indented under their number.</summary>
    public static string Format(RedisResult result) => string.Join("\n", Lines(result));

    private static List<string> Lines(RedisResult result)
    {
        if (result.IsNull)
            return [result.Resp2Type == ResultType.Array ? "(empty array)" : "(nil)"];
        switch (result.Resp3Type)
        {
            case ResultType.Integer:
                return ["(integer) " + ((long)result).ToString(CultureInfo.InvariantCulture)];
            case ResultType.SimpleString:
                return [result.ToString()];
            case ResultType.Error or ResultType.BlobError:
                return ["(error) " + result.ToString()];
            case ResultType.BigInteger:
                return ["(big number) " + result.ToString()];
            case ResultType.VerbatimString:
                // Text meant to be read as it is (INFO, CLIENT LIST), shown without quotes.
                return [.. result.ToString()!.ReplaceLineEndings("\n").TrimEnd('\n').Split('\n')];
            case ResultType.Double:
                return ["(double) " + ((double)result).ToString("R", CultureInfo.InvariantCulture)];
            case ResultType.Boolean:
                return [(bool)result ? "(true)" : "(false)"];
            case ResultType.Null:
                return ["(nil)"];
            case ResultType.Map:
            {
                var items = (RedisResult[])result!;
                if (items.Length == 0)
                    return ["(empty hash)"];
                var lines = new List<string>();
                var width = (items.Length / 2).ToString(CultureInfo.InvariantCulture).Length;
                for (var i = 0; i + 1 < items.Length; i += 2)
                {
                    var number = ((i / 2) + 1).ToString(CultureInfo.InvariantCulture).PadLeft(width) + "# ";
                    var key = Lines(items[i]);
                    var value = Lines(items[i + 1]);
                    var head = number + string.Join(" ", key) + " => ";
                    lines.Add(head + value[0]);
                    lines.AddRange(value.Skip(1).Select(l => new string(' ', head.Length) + l));
                }
                return lines;
            }
            case ResultType.Array or ResultType.Set or ResultType.Push:
            {
                var items = (RedisResult[])result!;
                if (items.Length == 0)
                    return [result.Resp3Type == ResultType.Set ? "(empty set)" : "(empty array)"];
                var lines = new List<string>();
                var width = items.Length.ToString(CultureInfo.InvariantCulture).Length;
                for (var i = 0; i < items.Length; i++)
                {
                    var number = (i + 1).ToString(CultureInfo.InvariantCulture).PadLeft(width) + ") ";
                    var item = Lines(items[i]);
                    lines.Add(number + item[0]);
                    lines.AddRange(item.Skip(1).Select(l => new string(' ', number.Length) + l));
                }
                return lines;
            }
            default:
                return [Quote((byte[])result!)];
        }
    }

    /// <summary>A bulk string in double quotes, with quotes, backslashes and bytes that aren't printable escaped.</summary>
    private static string Quote(byte[] bytes)
    {
        var text = new StringBuilder("\"");
        string decoded;
        try
        {
            decoded = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Not text: every byte that isn't printable ASCII is written as \xhh.
            foreach (var b in bytes)
                text.Append(b is >= 0x20 and < 0x7f and not (byte)'"' and not (byte)'\\' ? ((char)b).ToString() : Escape((char)b));
            return text.Append('"').ToString();
        }
        foreach (var c in decoded)
            text.Append(c == '"' || c == '\\' || char.IsControl(c) ? Escape(c) : c.ToString());
        return text.Append('"').ToString();
    }

    private static string Escape(char c) => c switch
    {
        '"' => "\\\"",
        '\\' => "\\\\",
        '\n' => "\\n",
        '\r' => "\\r",
        '\t' => "\\t",
        '\a' => "\\a",
        '\b' => "\\b",
        _ => "\\x" + ((int)c).ToString("x2", CultureInfo.InvariantCulture),
    };
}
