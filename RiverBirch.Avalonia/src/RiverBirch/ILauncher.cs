using System;
using System.Threading.Tasks;

namespace RiverBirch;

/// Opening addresses, files and folders in the apps the platform has for them. False where it couldn't
public interface ILauncher
{
    Task<bool> OpenUriAsync(Uri uri);

    Task<bool> OpenFileAsync(string path);

    Task<bool> OpenFolderAsync(string path);
}
