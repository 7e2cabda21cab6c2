using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// Firefox's JSON representation of JavaScript values. The debugger protocol
/// doesn't answer with values directly but with <i>grips</i>: the primitives
/// come back as themselves, and everything else as an object with a
/// <c>type</c> and, for objects, an <c>actor</c> you can ask about.
/// For the full list, see: https://firefox-source-docs.mozilla.org/devtools/shared/actors/object.html
/// </summary>
internal static class GeckoValues
{
	/// <summary>
	/// A text, the way the console shows it. Strings are quoted here and nowhere
	/// else - <c>null</c> and <c>undefined</c> are words and stay bare.
	/// </summary>
	public static string Text(JsonNode? grip, bool quoteStrings = true)
	{
		// Raw JSON strings are the only quoted output; the protocol's null, undefined and other
		// special values arrive as typed objects and print bare.
		switch (grip)
		{
			case null:
				return "null";
			case JsonValue primitive:
				// Strings are tried before booleans, and any other primitive (a number) prints as
				// its JSON text.
				if (primitive.TryGetValue(out string? text))
					return quoteStrings ? Quote(text) : text;
				if (primitive.TryGetValue(out bool flag))
					return flag ? "true" : "false";
				return primitive.ToJsonString();
			case JsonObject reference:
				string type = reference["type"]?.GetValue<string>() ?? "";
				switch (type)
				{
					// JSON has no way to write these values, so the protocol sends them as typed
					// objects; each prints as its type name.
					case "undefined" or "-Infinity" or "null" or "NaN" or "Infinity" or "-0":
						return type;
					case "longString":
						string initial = reference["initial"]?.GetValue<string>() ?? "";
						// A longString grip carries only its start, so the ellipsis sits inside
						// the quotes to show the text goes on.
						return quoteStrings ? Quote(initial + "…") : initial + "…";
					case "symbol":
						return "Symbol(" + reference["name"]?.GetValue<string>() + ")";
					case "BigInt":
						return reference["text"]?.GetValue<string>() + "n";
					case "object":
						return ObjectText(reference);
					default:
						return reference.ToJsonString();
				}
			default:
				return grip.ToJsonString();
		}
	}

	/// <summary>How the console names an object - an array, a node, an event.</summary>
	private static string ObjectText(JsonObject o)
	{
		string cls = o["class"]?.GetValue<string>() ?? "Object";
		JsonObject? preview = o["preview"] as JsonObject;
		// With no preview, or a kind not listed here, the switch matches nothing and the output
		// falls back to the function form or the class name.
		switch (preview?["kind"]?.GetValue<string>())
		{
			case "ArrayLike":
				return $"{cls}({preview["length"]})";
			case "DOMNode":
				string? node = preview["nodeName"]?.GetValue<string>()?.ToLowerInvariant();
				string? id = (preview["attributes"] as JsonObject)?["id"]?.GetValue<string>();
				return node == null ? cls : id == null ? "<" + node + ">" : $"<{node} id=\"{id}\">";
			case "Error":
				return (preview["name"]?.GetValue<string>() ?? cls) + ": " + preview["message"]?.GetValue<string>();
			case "ObjectWithURL":
				return cls + " " + preview["url"]?.GetValue<string>();
			case "DOMEvent":
				return cls + " " + preview["type"]?.GetValue<string>();
		}
		if (cls == "Function")
		{
			// name is tried before displayName; a missing or empty name prints as "function ()".
			string? name = o["name"]?.GetValue<string>() ?? o["displayName"]?.GetValue<string>();
			return string.IsNullOrEmpty(name) ? "function ()" : "function " + name + "()";
		}
		return cls;
	}

	/// <summary>The actor id a grip refers to, if it refers to one.</summary>
	public static string? Actor(JsonNode? grip)
	{
		// Only grips of type "object" yield an actor here; any other grip gives null, even one
		// that carries an actor field.
		return grip is JsonObject o && o["type"]?.GetValue<string>() == "object"
			? o["actor"]?.GetValue<string>()
			: null;
	}

	/// <summary>The grip's type, the way the grips above carry it.</summary>
	public static string? Type(JsonNode? grip)
	{
		// A JsonValue that is neither a string nor a boolean is counted as a number.
		return grip switch
		{
			null => null,
			JsonObject o => o["type"]?.GetValue<string>() switch
			{
				"object" => o["class"]?.GetValue<string>(),
				"longString" => "string",
				var type => type,
			},
			JsonValue v => v.TryGetValue(out string? _) ? "string" : v.TryGetValue(out bool _) ? "boolean" : "number",
			_ => null,
		};
	}

	private static readonly JsonSerializerOptions Display = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

	private static string Quote(string text)
	{
		return JsonSerializer.Serialize(text, Display);
	}
}
