/*
 * Records for named, documented elements that carry child names, attributes and text values, with
 * a shorthand constructor that takes space-separated strings.
 */
namespace TordaTia.Plugin.Java;

internal sealed record DescriptorElement(
    string Name,
    string Documentation,
    string[] Children,
    DescriptorAttribute[] Attributes,
    string[] TextValues)
{
    /// <summary>
    /// Takes children and text values as space-separated strings, so the default empty string gives
    /// an empty array.
    /// </summary>
    public DescriptorElement(
        string name,
        string documentation,
    string Children = "",
        string TextValues = "",
        params DescriptorAttribute[] Attributes)
    : this(name, documentation, Split(Children), Attributes, Split(TextValues))
    {
    }

    private static string[] Split(string list)
    {
        // Repeated or edge spaces add no blank entries: " a  b " gives ["a", "b"].
        return list.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    }
}

internal sealed record DescriptorAttribute(string Name, string Documentation, params string[] Values);
