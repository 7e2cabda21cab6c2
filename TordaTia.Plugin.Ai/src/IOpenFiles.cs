namespace TordaTia.Plugin.Ai;

/// <summary>
/// The files open in the editor, as the agent's tools see them: a file that's open is read and changed there, its
/// unsaved text included. Paths are full paths.
/// </summary>
internal interface IOpenFiles
{
    /// <summary>The editor's text of the file, or null when it isn't open.</summary>
    string? Text(string path);

    /// <summary>Whether the file is open with unsaved changes.</summary>
    bool IsModified(string path);

    /// <summary>Replaces the open file's whole text; false when the editor won't take it.</summary>
    bool Replace(string path, string text);
}
