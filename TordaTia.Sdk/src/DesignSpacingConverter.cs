using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaTia.Sdk;

/// <summary>
/// Writes a spacing as its four sides in Thickness order, [left, top, right, bottom]. Reads that
/// array, or one number for all four sides.
/// </summary>
public sealed class DesignSpacingConverter : JsonConverter<DesignSpacing>
{
    public override DesignSpacing Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Number)
        {
            var all = reader.GetDouble();
            return new DesignSpacing(all, all, all, all);
        }
        var sides = JsonSerializer.Deserialize<double[]>(ref reader, options) ?? [];
        if (sides.Length != 4) throw new JsonException("A spacing is four numbers: left, top, right, bottom.");
        return new DesignSpacing(sides[0], sides[1], sides[2], sides[3]);
    }

    public override void Write(Utf8JsonWriter writer, DesignSpacing value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Left);
        writer.WriteNumberValue(value.Top);
        writer.WriteNumberValue(value.Right);
        writer.WriteNumberValue(value.Bottom);
        writer.WriteEndArray();
    }
}
