/*
 * Two positional records: one package's details with its list of versions, and an error message
 * tied to a source.
 */
namespace TordaTia.Plugin.DotNet;

internal sealed record NuGetPackage(string Id, string Version, string Description, string Authors, long Downloads, bool Verified, IReadOnlyList<string> Versions);

internal sealed record NuGetSourceError(string Source, string Message);
