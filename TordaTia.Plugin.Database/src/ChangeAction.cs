namespace TordaTia.Plugin.Database;

/// <summary>
/// What a studio edit makes, or will make, applied to one definition.
/// </summary>
internal enum ChangeAction
{
    /// <summary>The definition is new; the script creates it.</summary>
    Add,

    /// <summary>Applied as the definition as it reads, whether or not it differs.</summary>
    Change,

    /// <summary>The definition is gone; the script removes it.</summary>
    Delete
}
