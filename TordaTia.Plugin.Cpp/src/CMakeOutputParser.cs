/*
 * Tries each output line first as a CMake "CMake Error/Warning" header, then as a GCC/Clang
 * diagnostic, and hands anything else to MsBuildOutputParser. A CMake header is held in _cmake
 * while the indented lines after it collect in _cmakeMessage, so a caller must call Complete after
 * the last line to receive a problem still pending. CMake paths are resolved against the source
 * directory, compiler paths against the build directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Cpp;

/// <summary>
/// Turns CMake, GCC/Clang and MSBuild output, line by line, into problems.
/// </summary>
/// <remarks>
/// A CMake message spans several indented lines, so its problem is only reported
/// once the next unindented line arrives or <see cref="Complete"/> is called.
/// </remarks>
internal sealed partial class CMakeOutputParser : IBuildOutputParser
{
    private string _sourceDirectory;
    private string _buildDirectory;
    /// <summary>
    /// Lines that match neither pattern go to this parser, which resolves paths against the build
    /// directory.
    /// </summary>
    private readonly MsBuildOutputParser _msvc;

    /// <summary>
    /// Non-null while a CMake header is waiting for its continuation lines.
    /// </summary>
    private BuildProblem? _cmake;
    private readonly List<string> _cmakeMessage;

    public CMakeOutputParser(string sourceDirectory, string buildDirectory)
    {
        _sourceDirectory = sourceDirectory;
        _buildDirectory = buildDirectory;
        _msvc = new MsBuildOutputParser(_buildDirectory);
        _cmakeMessage = [];
    }

    public IEnumerable<BuildProblem> ParseLine(string line)
    {
        if (_cmake is not null)
        {
            // A line indented by two spaces continues the message; blank lines are swallowed but
            // add no text.
            if (line.StartsWith("  ", StringComparison.Ordinal) || line.Trim().Length == 0)
            {
                if (line.Trim().Length > 0)
                    _cmakeMessage.Add(line.Trim());
                return [];
            }
            // The message is over, so the problem is finished.
            var finished = Complete().ToList();
            // Complete has already cleared _cmake, so the recursive call treats this line as fresh
            // and cannot recurse again.
            return [.. finished, .. ParseLine(line)];
        }

        var cmake = CMakeProblem().Match(line);
        if (cmake.Success)
        {
            var file = cmake.Groups["file"].Success ? ToPath(_sourceDirectory, cmake.Groups["file"].Value) : null;
            _cmake = new BuildProblem(
                file,
                cmake.Groups["line"].Success ? int.Parse(cmake.Groups["line"].Value) : 0,
                0,
                cmake.Groups["severity"].Value.StartsWith("Error", StringComparison.Ordinal) ? BuildProblemSeverity.Error : BuildProblemSeverity.Warning,
                cmake.Groups["message"].Value.Trim());
            _cmakeMessage.Clear();
            return [];
        }

        var gcc = Gcc().Match(line);
        if (gcc.Success)
        {
            var severity = gcc.Groups["severity"].Value;
            // Notes produce no problem at all.
            if (severity == "note")
                return [];
            return [new BuildProblem(
                ToPath(_buildDirectory, gcc.Groups["file"].Value),
                int.Parse(gcc.Groups["line"].Value),
                gcc.Groups["column"].Success ? int.Parse(gcc.Groups["column"].Value) : 0,
                severity == "warning" ? BuildProblemSeverity.Warning : BuildProblemSeverity.Error,
                gcc.Groups["message"].Value.Trim())];
        }

        return _msvc.ParseLine(line);
    }

    /// <summary>
    /// Finishes a CMake problem that is still collecting its message.
    /// </summary>
    public IEnumerable<BuildProblem> Complete()
    {
        var problem = _cmake;
        if (problem is null)
            yield break;
        _cmake = null;
        // Continuation lines joined by spaces replace the header text, which is kept only when
        // none came, with a fixed text as the last fallback.
        var message = string.Join(" ", _cmakeMessage);
        yield return problem with
        {
            Message = message.Length > 0 ? message : problem.Message.Length > 0 ? problem.Message : "CMake reported a problem."
        };
    }

    private static string? ToPath(string baseDirectory, string file)
    {
        try
        {
            // Invalid or over-long paths give null instead of an exception.
            return Path.GetFullPath(Path.IsPathFullyQualified(file) ? file : Path.Combine(baseDirectory, file));
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    [GeneratedRegex(@"^CMake (?<severity>Error|Warning)(?: \(dev\))?(?: at (?<file>.+?):(?<line>\d+)(?: \([^)]*\))?)?:\s*(?<message>.*)$")]
    private static partial Regex CMakeProblem();

    /// <summary>
    /// The optional drive letter lets a Windows path such as "C:\x\a.cpp:3: error: ..." match,
    /// since the rest of the file part cannot contain a colon.
    /// </summary>
    [GeneratedRegex(@"^(?<file>(?:[A-Za-z]:)?[^:]+):(?<line>\d+):(?:(?<column>\d+):)?\s*(?:fatal )?(?<severity>error|warning|note):\s*(?<message>.*)$")]
    private static partial Regex Gcc();
}
