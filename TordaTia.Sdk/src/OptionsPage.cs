namespace TordaTia.Sdk;

/// <summary>
/// What the options dialog needs to show somebody else's preferences page.
/// </summary>
public sealed class OptionsPage
{
    /// <summary>
    /// A null title throws ArgumentNullException, and an empty or blank one throws
    /// ArgumentException. The array is kept as passed, not copied, and keys aren't checked for
    /// duplicates here.
    /// </summary>
    public OptionsPage(string title, params OptionDefinition[] options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        Title = title;
        Options = options;
    }

    public string Title { get; }
    public IReadOnlyList<OptionDefinition> Options { get; }
    public string? Description { get; init; }
}

/// <summary>
/// One preference, with what the dialog draws for it and what it's worth before somebody's
/// first gone to the page.
/// </summary>
public abstract class OptionDefinition
{
    protected OptionDefinition(string key, string label)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(label);
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }
    public string? Description { get; init; }
    /// <summary>
    /// Boxed: a bool, double or string, according to the subclass.
    /// </summary>
    public abstract object DefaultValue { get; }
}

/// <summary>
/// A check box.
/// </summary>
public sealed class BoolOption(string key, string label, bool defaultValue = false) : OptionDefinition(key, label)
{
    public override object DefaultValue { get; } = defaultValue;
}

/// <summary>
/// A number, between the bounds.
/// </summary>
public sealed class NumberOption(string key, string label, double defaultValue,
    double minimum = double.MinValue, double maximum = double.MaxValue) : OptionDefinition(key, label)
{
    public double Minimum { get; } = minimum;
    public double Maximum { get; } = maximum;

    /// <summary>
    /// The digits shown after the point. 0 for whole numbers, the default.
    /// </summary>
    public int Decimals { get; init; } = 0;

    public override object DefaultValue { get; } = defaultValue;
}

/// <summary>
/// Text, with a browse button where paths are what's being given.
/// </summary>
public sealed class StringOption(string key, string label, string defaultValue = "") : OptionDefinition(key, label)
{
    public override object DefaultValue { get; } = defaultValue;
    public PathKind Browse { get; init; }
    public string? Placeholder { get; init; }
}

/// <summary>
/// One of a list of choices.
/// </summary>
public sealed class ChoiceOption : OptionDefinition
{
    public ChoiceOption(string key, string label, IReadOnlyList<string> choices,
        string? defaultValue = null) : base(key, label)
    {
        // An empty list throws. With no default given, the first choice is taken, so ["a", "b"]
        // defaults to "a".
        if (choices.Count == 0)
            throw new ArgumentException("A choice needs at least one value.", nameof(choices));
        Choices = choices;
        DefaultValue = defaultValue ?? choices[0];
    }

    public IReadOnlyList<string> Choices { get; }
    public override object DefaultValue { get; }
}
