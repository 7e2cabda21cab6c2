using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

// File › Export Template makes a reusable project template out of one the user has open, and this finds them
// again afterwards. Each lives in its own folder under [Directory] as template.json plus a content/ folder.
//
// Copying made files is deliberate and has limits. Copying a project with its build output, its dependencies
// and its version-control metadata in it would be a size mistake, which is what the skip list avoids.
//
// The files are the source's own, and that is what makes a template usable as a starting point. One renaming
// is done across them all, because a project's name is written into it in places that are awkward to
// enumerate: the source's name becomes the new project's, both as written and in all-lower spelling.
internal sealed class UserTemplates
{
    /// <summary>
    /// Enum values are written and read by name rather than number, so template.json stays readable
    /// and loads back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private const string InfoFile = "template.json";
    private const string ContentFolder = "content";

    // A file this large is binary data or something generated rather than source, and reading it whole just to
    // find out it is not text would be the slowest way to notice; it is copied as it is.
    private const long MaxTextFileSize = 1 << 20;

    /// <summary>
    /// Compared ignoring case, so "BIN", "Obj" and "Node_Modules" are skipped as well.
    /// </summary>
    private static readonly HashSet<string> SkippedFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".hg", ".svn", ".vs", ".idea", ".vscode", "node_modules", ".venv", "venv", "env",
        "__pycache__", ".pytest_cache", ".mypy_cache", "bin", "obj", "target", "build", "dist", "out",
        ".gradle", "TestResults", "coverage"
    };

    public UserTemplates(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    // A template that is broken is left out of the list and logged, rather than thrown, so that one bad file
    // does not stop every template from appearing.
    public List<ProjectTemplate> Load()
    {
        // No folder yet means nothing has been exported, and the list is empty rather than an
        // error.
        if (!System.IO.Directory.Exists(Directory)) return [];

        var templates = new List<ProjectTemplate>();
        // Sorted by folder name so the list's order does not depend on how the file system
        // enumerates.
        foreach (var folder in System.IO.Directory.GetDirectories(Directory).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                string infoPath = Path.Combine(folder, InfoFile);
                var info = JsonSerializer.Deserialize<UserTemplateInfo>(File.ReadAllText(infoPath), Json);
                // A template without a name or a category is skipped without being logged, and so
                // is a file that holds only JSON null.
                if (info?.Name is not { Length: > 0 } || info.Category is not { Length: > 0 }) continue;
                // An info file without its content folder is not a template.
                if (!System.IO.Directory.Exists(Path.Combine(folder, ContentFolder))) continue;

                templates.Add(ToTemplate(folder, info));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                Log.Write($"Skipped the template in {folder}: {ex.Message}");
            }
        }

        return templates;
    }

    /// <summary>
    /// The id is "user:" plus the folder name, and Delete takes it apart the same way, so the two
    /// must change together.
    /// </summary>
    private ProjectTemplate ToTemplate(string folder, UserTemplateInfo info) => new(
        "user:" + Path.GetFileName(folder),
        info.Name,
        info.Category,
        (request, output, cancellationToken) => Task.Run(() => Create(folder, info, request, output), cancellationToken))
    {
        Description = info.Description.Length > 0
            ? info.Description
            : "Made from " + info.SourceName + " with File › Export Template",
        Icon = info.Icon,
        Badge = info.Badge,
        // The source's name with its trailing figure taken off ('Sample1' suggests 'Sample'), so a new project
        // starts looking like a copy of it.
        DefaultName = info.SourceName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') is { Length: > 0 } stem
            ? stem
            : "Project"
    };

    public string FolderFor(string name) => Path.Combine(Directory, SafeFolderName(name));

    // Replaces whatever was saved under that name. The folder is written in a sibling name first and moved into
    // place once complete, so a copy that stops halfway does not leave a half template in its place.
    public int Export(string source, UserTemplateInfo info)
    {
        // Names that differ only in characters SafeFolderName replaces share a folder, so
        // exporting 'A/B' replaces 'A_B'.
        string folder = FolderFor(info.Name);
        string partial = folder + ".partial";
        // Left over from an export that stopped. It has to go first, because File.Copy does not
        // overwrite and would throw on the first file already there.
        if (System.IO.Directory.Exists(partial)) System.IO.Directory.Delete(partial, recursive: true);

        var files = FilesToInclude(source);
        foreach (string relative in files)
        {
            string destination = Path.Combine(partial, ContentFolder, relative);
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(Path.Combine(source, relative), destination);
        }

        // Needed when the source has no files, so the info file still has a folder; such an export
        // returns 0.
        System.IO.Directory.CreateDirectory(partial);
        File.WriteAllText(Path.Combine(partial, InfoFile), JsonSerializer.Serialize(info, Json));

        // Directory.Move fails on an existing destination, so the old template is deleted first
        // and is briefly absent.
        if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true);
        System.IO.Directory.Move(partial, folder);
        return files.Count;
    }

    public void Delete(ProjectTemplate template)
    {
        // Only exported templates are deleted; any other id is ignored.
        if (!template.Id.StartsWith("user:", StringComparison.Ordinal)) return;
        string folder = Path.Combine(Directory, template.Id["user:".Length..]);
        if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, recursive: true);
    }

    // What copying skips. The skipped folders are recognised anywhere in the tree rather than only at the root,
    // because a project can have more than one node_modules and they are the same thing wherever they appear;
    // where the name means something else the chance is accepted, since the cost of a miss is only a larger folder.
    public static List<string> FilesToInclude(string source)
    {
        var files = new List<string>();
        void Walk(string folder)
        {
            // Paths are relative to the top of the copy, not to the folder being walked, so they
            // can be joined onto any destination.
            foreach (var file in System.IO.Directory.EnumerateFiles(folder)) files.Add(Path.GetRelativePath(source, file));
            foreach (var sub in System.IO.Directory.EnumerateDirectories(folder))
            {
                if (SkippedFolders.Contains(Path.GetFileName(sub))) continue;
                // Symbolic links and junctions are not followed, so a link back to a parent cannot
                // loop and files outside the project are not copied.
                if (new DirectoryInfo(sub).Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                Walk(sub);
            }
        }
        Walk(source);
        // Export and creation process files in the same, stable order.
        files.Sort(StringComparer.OrdinalIgnoreCase);
        return files;
    }

    private static ProjectTemplateResult Create(string folder, UserTemplateInfo info, ProjectTemplateRequest request, IOutputPane output)
    {
        string content = Path.Combine(folder, ContentFolder);
        int copied = 0;
        foreach (string relative in FilesToInclude(content))
        {
            // Paths are renamed too: with 'Sample' renamed to 'Demo', 'Sample/Sample.csproj'
            // becomes 'Demo/Demo.csproj'.
            string destination = Path.Combine(request.ProjectDirectory, Rename(relative, info.SourceName, request.Name));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            string source = Path.Combine(content, relative);
            string? text = ReadText(source);
            if (text is not null)
            {
                // ReadText strips the byte order mark, so it is written back only where the source
                // had one. A file that held nothing but a mark decodes to empty and is written
                // without it.
                File.WriteAllText(destination, Rename(text, info.SourceName, request.Name), new UTF8Encoding(encoderShouldEmitUTF8Identifier: text.Length > 0 && HasBom(source)));
            }
            else
            {
                // File.Copy does not overwrite, so an existing file at the destination makes
                // creation throw.
                File.Copy(source, destination);
            }
            copied++;
        }

        output.WriteLine($"Copied {copied} file(s) from the template, with '{info.SourceName}' renamed to '{request.Name}'.");
        // Renamed the same way as the paths, so it points at the file as it was created.
        string? file = info.FileToOpen is { } open ? Path.Combine(request.ProjectDirectory, Rename(open, info.SourceName, request.Name)) : null;
        return new ProjectTemplateResult(Succeeded: true, FileToOpen: file);
    }

    // Both spellings of the name are renamed: the name as written and its all-lower form, which is how it
    // tends to appear as a package name, a namespace and a file. Case-sensitive, so only those two spellings
    // are touched.
    internal static string Rename(string text, string from, string to)
    {
        // string.Replace throws on an empty search string, and an unchanged name needs no pass at
        // all.
        if (from.Length == 0 || from == to) return text;
        // With 'MyApp' renamed to 'Demo', 'MyApp' becomes 'Demo' and 'myapp' becomes 'demo';
        // 'MYAPP' is left as it is.
        string lower = from.ToLowerInvariant();
        // For a name that is already all lower, there is only one spelling to replace.
        if (lower == from) return text.Replace(from, to, StringComparison.Ordinal);
        // Both spellings are replaced in one pass, so text the rename has written is not renamed again.
        return Regex.Replace(text, Regex.Escape(from) + "|" + Regex.Escape(lower), m => m.Value == from ? to : to.ToLowerInvariant());
    }

    // The text of a file for renaming, or null for one that is not text: a file with a NUL in it cannot be edited
    // without being damaged, and decoding one leniently would change its bytes even after a rename that had
    // nothing to rename.
    private static string? ReadText(string path)
    {
        // Checked before reading, so a large file is never loaded.
        if (new FileInfo(path).Length > MaxTextFileSize) return null;
        byte[] bytes = File.ReadAllBytes(path);
        if (Array.IndexOf(bytes, (byte)0) >= 0) return null;
        try
        {
            string text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            // GetString keeps the mark as U+FEFF. It is dropped so a rename cannot move it, and
            // Create decides from the file's bytes whether to write one.
            return text is ['\uFEFF', ..] ? text[1..] : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    private static bool HasBom(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> bom = stackalloc byte[3];
        return stream.Read(bom) == 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF;
    }

    private static string SafeFolderName(string name)
    {
        // GetInvalidFileNameChars lists fewer characters on Unix than on Windows, so these are
        // added to keep a name usable on both.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars().Concat(['\\', '/', ':', '*', '?', '"', '<', '>', '|']));
        // Trailing dots and spaces are dropped, because Windows does not keep them: 'Mine. '
        // becomes 'Mine'. A name left empty becomes 'Template'.
        string safe = new string(name.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray()).TrimEnd('.', ' ');
        return safe.Length > 0 ? safe : "Template";
    }
}
