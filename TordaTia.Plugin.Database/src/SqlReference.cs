/*
 * Holds a reference as name, kind and path strings, compared by value.
 */
namespace TordaTia.Plugin.Database;
internal sealed record SqlReference(string Name, string Kind, string Path);
