using System.IO;

namespace TordaTia.Plugin.Linux;

/// <summary>A Debian cloud image a Linux device is made from: one per architecture.</summary>
internal sealed record LinuxImage(LinuxArchitecture Architecture, System.Uri Uri, string Sha512, long Size)
{
    /// <summary>
    /// The URI path's last segment, the .qcow2 file name; the download is stored under it.
    /// </summary>
    public string FileName => Path.GetFileName(Uri.LocalPath);

    /// <summary>The image's file name without its extension, which names the phone image built from it.</summary>
    public string Build => Path.GetFileNameWithoutExtension(FileName);
}
