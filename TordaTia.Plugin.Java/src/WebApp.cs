namespace TordaTia.Plugin.Java;

/// <summary>One web application found in a folder: its name, its servlets'
/// path, its directory, its build file and its module.</summary>
internal sealed record WebApp(
    string Name, string ContextPath, string Directory, string Pom,
    GradleModule Module);
