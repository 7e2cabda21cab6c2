/*
 * Defines design values for tables, opaque source text and text fragments placed by a rectangle.
 */
namespace TordaTia.Sdk;


#region Kotlin UI Specification

public sealed record DesignTableModel(
    IReadOnlyList<DesignTableColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows) : DesignValue;

/// <summary>
/// Type defaults to "java.lang.Object", and columns are editable unless stated otherwise.
/// </summary>
public sealed record DesignTableColumn(
    string Title,
    string Type = "java.lang.Object",
    bool Editable = true);

public sealed record DesignOpaque : DesignValue
{
    /// <summary>
    /// Keeps the given text in the Source property inherited from DesignValue.
    /// </summary>
    public DesignOpaque(string source)
    {
        Source = source;
    }
}

public readonly record struct DesignRect(double X, double Y, double Width, double Height);

public sealed record DesignTextFragment(
    string Text,
    DesignRect Bounds);
#endregion
