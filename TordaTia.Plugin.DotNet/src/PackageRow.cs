namespace TordaTia.Plugin.DotNet;

// A package with the version installed and the one it could update to.
internal sealed record PackageRow(NuGetPackage Package, string? Installed, string? Update = null);
