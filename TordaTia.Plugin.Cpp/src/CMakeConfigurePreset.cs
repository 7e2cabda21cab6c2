namespace TordaTia.Plugin.Cpp;

/// <summary>
/// One configure preset the solution declared.
/// </summary>
internal sealed record CMakeConfigurePreset(string Name, string BinaryDirectory, string Generator);
