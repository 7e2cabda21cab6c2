using System.Text.Json.Serialization;

namespace TordaTia.Sdk;

/// <summary>
/// JSON reading and writing of every element, children included, goes through
/// DesignElementConverter.
/// </summary>
[JsonConverter(typeof(DesignElementConverter))]
public sealed record DesignElement(
    string Id,
    string Type,
    DesignControlKind Kind,
    DesignRect Bounds,
    IReadOnlyDictionary<string, DesignValue> Properties,
    IReadOnlyList<DesignElement>? Children = null)
{
    /// <summary>Settable, so a tree can be put together after its elements are made; none when not given.</summary>
    public IReadOnlyList<DesignElement> Children { get; set; } = Children ?? [];
    public bool FirstChildOnTop { get; init; }
    public DesignLayout? Layout { get; init; }
    public DesignSlot? Slot { get; init; }
    public IReadOnlyList<DesignTextFragment>? Fragments { get; init; }
    public string? Geometry { get; init; }
    /// <summary>
    /// Looking up a property that is absent returns the default value instead of throwing.
    /// </summary>
    public DesignValue? this[string property] => Properties.GetValueOrDefault(property);
}
