/*
 * Drives CMake's File API in two steps: WriteQuery drops an empty codemodel-v2 query file so that
 * CMake writes a reply on its next configure, and Read later follows the newest reply index to the
 * codemodel v2 object. From there Read picks one configuration and loads each target's own JSON
 * file into CMakeTarget records, with paths made absolute against the source or build directory
 * the model reports. Missing files, malformed JSON, absent properties and wrong value kinds all
 * make Read return null rather than throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// One executable or library the build configuration produces.
/// </summary>
internal sealed record CMakeTarget(
    string Name,
    string Type,
    string SourceDirectory,
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> Artifacts)
{
    /// <summary>
    /// Whether this is a runnable executable.
    /// </summary>
    public bool IsExecutable => Type == "EXECUTABLE";

    /// <summary>
    /// A readable name for this kind of target.
    /// </summary>
    public string Description => Type switch
    {
        "EXECUTABLE" => "executable",
        "STATIC_LIBRARY" => "static library",
        "SHARED_LIBRARY" => "shared library",
        "MODULE_LIBRARY" => "module library",
        "OBJECT_LIBRARY" => "object library",
        "INTERFACE_LIBRARY" => "interface library",
        _ => Type.ToLowerInvariant().Replace('_', ' ')
    };
}

/// <summary>
/// The result of the last configuration as CMake wrote it.
/// </summary>
internal sealed record CMakeCodeModel(string ProjectName, IReadOnlyList<CMakeTarget> Targets);

/// <summary>
/// Queries and reads the code model of CMake's File API.
/// </summary>
internal static class CMakeFileApi
{
    /// <summary>
    /// Query and reply files both live under buildDirectory/.cmake/api/v1.
    /// </summary>
    private static string ApiDirectory(string buildDirectory) =>
        Path.Combine(buildDirectory, ".cmake", "api", "v1");

    /// <summary>
    /// Asks CMake to write a reply, without looking at one.
    /// </summary>
    public static void WriteQuery(string buildDirectory)
    {
        var file = Path.Combine(ApiDirectory(buildDirectory), "query", "codemodel-v2");
        // Only the file's presence matters, so an existing query is left alone and a new one is
        // written empty.
        if (File.Exists(file))
                return;
        // On a fresh build directory the query directory does not exist yet, and CreateDirectory
        // does nothing when it already does.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, string.Empty);
    }

    /// <summary>
    /// The newest index in the build directory's reply directory, by name.
    /// </summary>
    public static string? ReplyIndex(string buildDirectory)
    {
        var reply = Path.Combine(ApiDirectory(buildDirectory), "reply");
        if (!Directory.Exists(reply))
                return null;
        // Ordinal order of the file names is taken as age order, so the last one wins; with no
        // index file LastOrDefault gives null.
        return Directory.EnumerateFiles(reply, "index-*.json")
            .Order(StringComparer.Ordinal)
            .LastOrDefault();
    }

    /// <summary>
    /// Reads the code model for one configuration, or nothing when there isn't one.
    /// </summary>
    public static CMakeCodeModel? Read(string buildDirectory, string? configuration = null)
    {
        var index = ReplyIndex(buildDirectory);
        if (index == null)
            return null;
        // The jsonFile values in the index, in the codemodel and in each target reference are all
        // relative to this reply directory.
        var reply = Path.GetDirectoryName(index)!;

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(index));
            // Only a codemodel object of major version 2 is accepted; other kinds and versions are
            // skipped, and finding none gives null.
            var codemodel = document.RootElement.GetProperty("objects").EnumerateArray()
                .Where(o => o.GetProperty("kind").GetString() == "codemodel"
                            && o.GetProperty("version").GetProperty("major").GetInt32() == 2)
                .Select(o => o.GetProperty("jsonFile").GetString()!)
                .FirstOrDefault();
            if (codemodel == null)
                return null;

            using var model = JsonDocument.Parse(File.ReadAllText(Path.Combine(reply, codemodel)));
            var source = model.RootElement.GetProperty("paths").GetProperty("source").GetString()!;
            var build = model.RootElement.GetProperty("paths").GetProperty("build").GetString()!;

            var configurations = model.RootElement.GetProperty("configurations")
                .EnumerateArray()
                .ToList();
            if (configurations.Count == 0)
                return null;
            // Names match without regard to case, so "release" finds "Release"; a null or
            // unmatched name leaves a default JsonElement whose ValueKind is Undefined, and the
            // first configuration is used instead.
            var chosen = configurations.FirstOrDefault(c =>
                configuration != null
                && string.Equals(c.GetProperty("name").GetString(), configuration, StringComparison.OrdinalIgnoreCase));
            if (chosen.ValueKind == JsonValueKind.Undefined)
                chosen = configurations[0];

            var projects = chosen.GetProperty("projects").EnumerateArray().ToList();
            // The first project of the chosen configuration names the model; with none, the last
            // segment of the source path is used, so "src/app" gives "app".
            var projectName = projects.Count > 0
                ? projects[0].GetProperty("name").GetString()!
                : Path.GetFileName(source);

            var targets = new List<CMakeTarget>();
            foreach (var reference in chosen.GetProperty("targets").EnumerateArray())
            {
                var directory = reply;
                using var targetDocument = JsonDocument.Parse(
                    File.ReadAllText(Path.Combine(directory, reference.GetProperty("jsonFile").GetString()!)));
                var json = targetDocument.RootElement;
                var type = json.GetProperty("type").GetString()!;
                // Targets of type UTILITY are left out of the list entirely.
                if (type == "UTILITY")
                    continue;
                var targetSource = source;
                // A target's source path is resolved against the top-level source directory the
                // codemodel reported.
                var sourceDirectory = Full(targetSource, json.GetProperty("paths").GetProperty("source").GetString()!);
                var sources = json.TryGetProperty("sources", out var inputs)
                    ? inputs.EnumerateArray()
                        .Where(s => !s.TryGetProperty("isGenerated", out var generated) || !generated.GetBoolean())
                        .Select(s => Full(source, s.GetProperty("path").GetString()!)).ToList()
                    : new List<string>();
                var artifacts = json.TryGetProperty("artifacts", out var outputs)
                    ? outputs.EnumerateArray().Select(a => Full(build, a.GetProperty("path").GetString()!)).ToList()
                    : new List<string>();
                targets.Add(new CMakeTarget(json.GetProperty("name").GetString()!, type, sourceDirectory, sources, artifacts));
            }
            return new CMakeCodeModel(projectName, targets);
        }
        catch (Exception exception) when (exception is JsonException or IOException
                                          or UnauthorizedAccessException or KeyNotFoundException
                                          or InvalidOperationException)
        {
            // Every listed failure, such as a required property missing (KeyNotFoundException) or
            // a value of the wrong JSON kind (InvalidOperationException), gives the same null as
            // having no reply at all.
            return null;
        }
    }

    /// <summary>
    /// Rooted paths are kept and relative ones joined to the base, then GetFullPath normalises
    /// segments such as "..".
    /// </summary>
    private static string Full(string baseDirectory, string path)
        => Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(baseDirectory, path));
}
