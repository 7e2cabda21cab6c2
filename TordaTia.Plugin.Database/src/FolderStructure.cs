namespace TordaTia.Plugin.Database;

/// <summary>
/// How a script folder is laid out on disk.
/// </summary>
internal enum FolderStructure
{
    /// <summary>
    /// Schema/object type folders, one file per object - the shape SQL Database Projects use.
    /// </summary>
    SchemaObjectType,

    /// <summary>
    /// One folder per owning schema.
    /// </summary>
    Schema,

    /// <summary>
    /// One folder per object type.
    /// </summary>
    ObjectType,

    /// <summary>
    /// One file holding everything.
    /// </summary>
    None
}
