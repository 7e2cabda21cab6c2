/*
 * Pairs a grid size with its unit; Star means one star unit.
 */
namespace TordaTia.Sdk;

#region Kotlin UI Specification

public readonly record struct DesignGridLength(double Value, DesignGridUnit Unit)
{
    public static DesignGridLength Star { get; } = new(1, DesignGridUnit.Star);
}


#endregion
