using System.Text.Json.Serialization;

namespace TordaTia.Plugin.Database;

/// An object the explorer shows: a database, a table, a function, a user. Every platform
/// returns one from its catalogue queries -- the only thing that varies is <see cref="Kind"/>.
internal sealed record CatalogObject(CatalogKind Kind, string Name, string SqlName, string Id, string? Detail = null);
