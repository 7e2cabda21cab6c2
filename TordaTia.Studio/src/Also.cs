namespace TordaTia.Studio;

static class AlsoExtensions
{
    /// <summary>Runs <paramref name="action"/> on the value and hands the value back, so a control can be set
    /// up inside the expression that creates it.</summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
