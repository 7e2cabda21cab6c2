using Avalonia.Logging;

namespace TordaTia.Studio.Services;

/// <summary>
/// Forwards Avalonia's own warnings & errors to our log — so a silent
/// <em>internal</em> failure (a styling problem, a bad template binding, …)
/// that the user can't see still leaves a trace. Repeated warnings are de-duplicated.
/// </summary>
internal sealed partial class AvaloniaLogSink(LogEventLevel minimumLevel = LogEventLevel.Warning) : ILogSink
{
    private const int MaxMessages = 500;
    private readonly HashSet<string> _seen = [];
    private readonly object _gate = new();

    public bool IsEnabled(LogEventLevel level, string area) => level >= minimumLevel;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
        => Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (!IsEnabled(level, area))
        {
            return;
        }

        // De-duplication is on the formatted text, so one template with different values counts as
        // different messages.
        var message = Format(level, area, source, messageTemplate, propertyValues);

        // Log may be called from several threads, so the set is touched only under the lock. The
        // write itself happens outside it.
        lock (_gate)
        {
            // Cap the total number of distinct messages, not just repeats.
            if (_seen.Count >= MaxMessages || !_seen.Add(message))
            {
                return;
            }
        }

        Services.Log.Write(message);
    }

    /// <summary>Formats an Avalonia log template with its property values, then prefixes the level.</summary>
    internal static string Format(LogEventLevel level, string area, object? source, string messageTemplate, object?[] propertyValues)
    {
        // Avalonia gives us an unformatted template plus its values; we just
        // substitute them in order.
        var index = 0;
        // Placeholders are filled by position, not name: "{Name} at {Pos}" with ["Grid", 3] gives
        // "Grid at 3". Placeholders beyond the values stay as written, and a null value prints
        // "null".
        var text = Placeholder().Replace(messageTemplate, match =>
            index < propertyValues.Length ? propertyValues[index++]?.ToString() ?? "null" : match.Value);

        var message = $"[Avalonia {level}, {area}] {text}";
        if (source is not null)
        {
            message += $" ({source.GetType().Name})";
        }

        return message;
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"\{[^{}]+\}")]
    private static partial System.Text.RegularExpressions.Regex Placeholder();
}
