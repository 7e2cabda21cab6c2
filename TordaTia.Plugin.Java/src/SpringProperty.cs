using System.Collections.Generic;

namespace TordaTia.Plugin.Java;

/// <summary>
/// A single Spring Boot configuration property.
/// </summary>
/// <param name="Name">The property name, e.g. <c>server.port</c>.</param>
/// <param name="Type">The Java type of the property, e.g. <c>java.lang.Integer</c>.</param>
/// <param name="Description">A human-readable description, possibly empty.</param>
/// <param name="Default">The declared default value as text, or <c>null</c> when none is set.</param>
/// <param name="Deprecated">Whether the property is flagged as deprecated.</param>
/// <param name="Values">Allowed values for enumerated properties, each with its own description.</param>
internal sealed record SpringProperty(
    string Name,
    string Type,
    string Description,
    string? Default,
    bool Deprecated,
    IReadOnlyList<(string Value, string Description)> Values);
