using System.Globalization;

namespace TordaTia.Studio.Services;

/// <summary>
/// Deleting to the desktop's trash rather than for good: the Recycle Bin on Windows,
/// <c>~/.Trash</c> on macOS, and elsewhere the freedesktop.org trash folder
/// (<c>$XDG_DATA_HOME/Trash</c>, with the file under <c>files/</c> and where it came from
/// under <c>info/</c>, so the desktop's trash can restore it).
/// </summary>
internal static class Trash
{
    /// <summary>What the platform calls it, for messages.</summary>
    public static string Name => OperatingSystem.IsWindows() ? "Recycle Bin" : "Trash";

    /// <summary>Moves a file or folder to the trash; throws when it can't.</summary>
    public static void Send(string path)
    {
        path = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var isDirectory = Directory.Exists(path);
        if (!isDirectory && !File.Exists(path))
            throw new FileNotFoundException($"'{path}' doesn't exist.", path);

        if (OperatingSystem.IsWindows())
        {
            var ui = Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs;
            var bin = Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin;
            if (isDirectory) Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, ui, bin);
            else Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, ui, bin);
            return;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
        {
            Move(path, Free(Path.Combine(home, ".Trash"), Path.GetFileName(path), out _), isDirectory);
            return;
        }

        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg : Path.Combine(home, ".local", "share");
        var trash = Path.Combine(dataHome, "Trash");
        var target = Free(Path.Combine(trash, "files"), Path.GetFileName(path), out var name);
        var info = Path.Combine(trash, "info", name + ".trashinfo");
        Directory.CreateDirectory(Path.GetDirectoryName(info)!);
        // Written first, as the specification asks, so a trashed file never lacks its origin.
        File.WriteAllText(info, "[Trash Info]\n" +
            $"Path={Uri.EscapeDataString(path).Replace("%2F", "/")}\n" +
            $"DeletionDate={DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}\n");
        try
        {
            Move(path, target, isDirectory);
        }
        catch
        {
            File.Delete(info);
            throw;
        }
    }

    /// <summary>A name in <paramref name="folder"/> nothing uses yet: the file's own, else numbered.</summary>
    private static string Free(string folder, string fileName, out string name)
    {
        Directory.CreateDirectory(folder);
        name = fileName;
        for (var n = 2; File.Exists(Path.Combine(folder, name)) || Directory.Exists(Path.Combine(folder, name)) ||
                        File.Exists(Path.Combine(folder, "..", "info", name + ".trashinfo")); n++)
            name = $"{Path.GetFileNameWithoutExtension(fileName)}.{n}{Path.GetExtension(fileName)}";
        return Path.Combine(folder, name);
    }

    private static void Move(string from, string to, bool isDirectory)
    {
        if (isDirectory) Directory.Move(from, to);
        else File.Move(from, to);
    }
}
