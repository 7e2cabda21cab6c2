namespace TordaTia.Plugin.Database;

/// One object a scratch server must carry. <see cref="Kind"/> is null for a schema
/// being created, which has no catalogue of its own.
internal sealed record ScriptedObject(string Folder, SqlObjectKind? Kind, string Schema, string Name, string Text);
