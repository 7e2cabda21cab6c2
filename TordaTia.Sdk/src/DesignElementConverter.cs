/*
 * Reads and writes DesignElement trees by hand. Write emits the fixed members, then a Properties
 * object in which each value is tagged with "$type", then recurses into Children; optional members
 * are left out when null or false. Read parses one JSON value and ReadElement rebuilds the tree
 * recursively. Member names are matched case-insensitively, so names written under any naming
 * policy read back. ReadValue turns "$type" back into a concrete DesignValue type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaTia.Sdk;

/// <summary>
/// Reads and writes a design element with its children. Each property value is written with a
/// "$type" naming its DesignValue record (DesignText, DesignColor…), so it reads back as the same
/// type.
/// </summary>
public sealed class DesignElementConverter : JsonConverter<DesignElement>
{
    private const string TypeKey = "$type";

    public override DesignElement Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return ReadElement(document.RootElement, options);
    }

    public override void Write(Utf8JsonWriter writer, DesignElement value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Member names go through the naming policy, but the property dictionary's keys (below)
        // are written exactly as stored.
        writer.WriteString(Name("Id", options), value.Id);
        writer.WriteString(Name("Type", options), value.Type);
        writer.WriteString(Name("Kind", options), value.Kind.ToString());
        writer.WritePropertyName(Name("Bounds", options));
        JsonSerializer.Serialize(writer, value.Bounds, options);
        writer.WritePropertyName(Name("Properties", options));
        writer.WriteStartObject();
        foreach (var (name, property) in value.Properties)
        {
            writer.WritePropertyName(name);
            // The value is serialized by its runtime type, so the derived record's own fields
            // appear. Its members are then copied after "$type" into a fresh object, which
            // requires that payload to be a JSON object.
            using var payload = JsonSerializer.SerializeToDocument(property, property.GetType(), options);
            writer.WriteStartObject();
            writer.WriteString(TypeKey, property.GetType().Name);
            foreach (var field in payload.RootElement.EnumerateObject()) field.WriteTo(writer);
            writer.WriteEndObject();
        }
        writer.WriteEndObject();
        writer.WritePropertyName(Name("Children", options));
        writer.WriteStartArray();
        // Children are written recursively, so nesting in the JSON follows the element tree's
        // depth.
        foreach (var child in value.Children) Write(writer, child, options);
        writer.WriteEndArray();
        // FirstChildOnTop appears only when true; on reading, its absence means false.
        if (value.FirstChildOnTop) writer.WriteBoolean(Name("FirstChildOnTop", options), true);
        Optional(writer, "Layout", value.Layout, options);
        Optional(writer, "Slot", value.Slot, options);
        Optional(writer, "Fragments", value.Fragments, options);
        if (value.Geometry is not null) writer.WriteString(Name("Geometry", options), value.Geometry);
        writer.WriteEndObject();
    }

    private static void Optional<T>(Utf8JsonWriter writer, string name, T? value, JsonSerializerOptions options)
    {
        // A null optional member is omitted entirely; ReadElement treats an absent member as null.
        if (value is null) return;
        writer.WritePropertyName(Name(name, options));
        JsonSerializer.Serialize(writer, value, options);
    }

    private static DesignElement ReadElement(JsonElement json, JsonSerializerOptions options)
    {
        var properties = new Dictionary<string, DesignValue>(StringComparer.Ordinal);
        // A missing or non-object Properties gives an empty dictionary. If two names repeat, the
        // later one wins.
        if (Get(json, "Properties") is { ValueKind: JsonValueKind.Object } values)
            foreach (var property in values.EnumerateObject())
                properties[property.Name] = ReadValue(property.Value, options);
        var children = Get(json, "Children") is { ValueKind: JsonValueKind.Array } list
            ? list.EnumerateArray().Select(child => ReadElement(child, options)).ToList()
            : [];
        // Only Id is required; a missing Type reads as "", and a missing Kind or Bounds as their
        // defaults. Kind is parsed by enum name in any case, and a name that isn't a
        // DesignControlKind member throws.
        return new DesignElement(
            Get(json, "Id")?.GetString() ?? throw new JsonException("A design element needs an id."),
            Get(json, "Type")?.GetString() ?? "",
            Get(json, "Kind") is { } kind ? Enum.Parse<DesignControlKind>(kind.GetString()!, ignoreCase: true) : default,
            Get(json, "Bounds") is { } bounds ? bounds.Deserialize<DesignRect>(options) : default,
            properties,
            children)
        {
            FirstChildOnTop = Get(json, "FirstChildOnTop")?.GetBoolean() ?? false,
            Layout = Get(json, "Layout")?.Deserialize<DesignLayout>(options),
            Slot = Get(json, "Slot")?.Deserialize<DesignSlot>(options),
            Fragments = Get(json, "Fragments")?.Deserialize<List<DesignTextFragment>>(options),
            Geometry = Get(json, "Geometry")?.GetString(),
        };
    }

    private static DesignValue ReadValue(JsonElement json, JsonSerializerOptions options)
    {
        var name = json.TryGetProperty(TypeKey, out var typeName) ? typeName.GetString() : null;
        // The type is looked up by simple name in DesignValue's own assembly and namespace. A
        // missing "$type" yields a name that resolves to no type, which ends in the JsonException
        // below.
        var type = typeof(DesignValue).Assembly.GetType(typeof(DesignValue).Namespace + "." + name);
        // Only concrete DesignValue subclasses are accepted, so "$type" cannot name an unrelated
        // or abstract type.
        if (type is null || !typeof(DesignValue).IsAssignableFrom(type) || type.IsAbstract)
            throw new JsonException($"'{name}' is not a design value.");
        return (DesignValue)json.Deserialize(type, options)!;
    }

    /// <summary>A member by its name as written, in any case; null when absent or null.</summary>
    private static JsonElement? Get(JsonElement json, string name)
    {
        // The first case-insensitive match is used, and an explicit JSON null counts as absent.
        foreach (var property in json.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind == JsonValueKind.Null ? null : property.Value;
        return null;
    }

    /// <summary>
    /// With no naming policy, the name is written unchanged.
    /// </summary>
    private static string Name(string name, JsonSerializerOptions options) =>
        options.PropertyNamingPolicy?.ConvertName(name) ?? name;
}
