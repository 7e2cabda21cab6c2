using System.Collections.Generic;
using System.Threading.Tasks;

namespace RiverBirch;

/// The platform's pickers for files and folders. A cancelled picker gives an empty list or null
public interface IFilePicker
{
    Task<IReadOnlyList<PickedFile>> OpenFilesAsync(OpenFileOptions options);

    Task<PickedFile?> OpenFolderAsync(OpenFolderOptions options);

    Task<PickedFile?> SaveFileAsync(SaveFileOptions options);
}

/// A file or folder the user picked. LocalPath is null where the platform gave no path on this machine
public sealed record PickedFile(string? LocalPath);

/// What the open picker shows: its title, whether several files may be picked, the kinds of file offered and
/// the folder it starts in
public sealed record OpenFileOptions(string Title)
{
    public bool AllowMultiple { get; init; }

    public IReadOnlyList<FileKind> Kinds { get; init; } = [];

    public string? StartFolder { get; init; }
}

public sealed record OpenFolderOptions(string Title);

public sealed record SaveFileOptions(string Title)
{
    public string? SuggestedName { get; init; }
}

/// A kind of file a picker offers: its name and glob patterns ("*.apk"), with MIME types and Apple's type
/// identifiers for platforms that filter by those
public sealed record FileKind(string Name, IReadOnlyList<string> Patterns, IReadOnlyList<string>? MimeTypes = null, IReadOnlyList<string>? AppleTypes = null);
