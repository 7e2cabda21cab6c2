/*
 * Gives every design value an optional Source string, and adds a string-list value.
 */
namespace TordaTia.Sdk;


#region Kotlin UI Specification

public abstract partial record DesignValue
{
    public string? Source { get; init; }
}

#region Value Types

public sealed record DesignItems(IReadOnlyList<string> Items) : DesignValue;

#endregion

#endregion
