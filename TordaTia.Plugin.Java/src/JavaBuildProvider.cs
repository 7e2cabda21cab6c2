using System.Security.Cryptography;
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// Builds and runs a lone .java file, one outside any Maven or Gradle project: <c>javac</c>
/// compiles it into a folder of its own, and <c>java</c> runs its class from there.
/// </summary>
internal sealed class JavaBuildProvider : IBuildProvider
{
    public string Id => "javac";
    public string DisplayName => "Java (javac)";

    /// <summary>Only an active .java file; a build tool's provider outranks this one on its projects.</summary>
    public int GetAffinity(BuildContext context) => IsJava(context.ActiveFile) ? 30 : 0;

    public Task<int> BuildAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var file = context.ActiveFile!;
        var classes = ClassesDirectory(file);
        Directory.CreateDirectory(classes);
        // -g keeps debug information. The file is named relative to its folder, which is the
        // working directory, so the parser resolves what javac prints against that folder.
        return ProcessRunner.RunAsync("javac", ["-g", "-d", classes, Path.GetFileName(file)],
            Path.GetDirectoryName(file), output, cancellationToken);
    }

    public async Task<int> RunAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var file = context.ActiveFile!;
        if (MavenBuildProvider.MainClassIn(file) is not { } mainClass)
        {
            output.WriteLine($"{Path.GetFileName(file)} has no 'public static void main' method to run.");
            return 1;
        }
        // Always compiled first, so the run is of the file as it is now.
        var built = await BuildAsync(context, output, cancellationToken);
        if (built != 0)
        {
            output.WriteLine($"{Path.GetFileName(file)} didn't compile, so it wasn't run.");
            return built;
        }
        return await ProcessRunner.RunAsync("java", ["-cp", ClassesDirectory(file), mainClass, .. context.Run.ArgumentList],
            context.Run.WorkingDirectory ?? Path.GetDirectoryName(file), context.Run.Environment, output, cancellationToken);
    }

    public Task<int> CleanAsync(BuildContext context, IOutputPane output, CancellationToken cancellationToken)
    {
        var classes = ClassesDirectory(context.ActiveFile!);
        if (Directory.Exists(classes))
        {
            Directory.Delete(classes, recursive: true);
            output.WriteLine("Deleted " + classes);
        }
        return Task.FromResult(0);
    }

    public IBuildOutputParser CreateOutputParser(BuildContext context) =>
        new JavacOutputParser(Path.GetDirectoryName(context.ActiveFile));

    /// <summary>
    /// Where a file's classes go: a folder of the temporary directory named after the file's full
    /// path, so the source folder stays free of class files and two files never share one.
    /// </summary>
    internal static string ClassesDirectory(string file)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(file))))[..12];
        return Path.Combine(Path.GetTempPath(), "tordatia-javac", Path.GetFileNameWithoutExtension(file) + "-" + hash);
    }

    private static bool IsJava(string? path) => path is not null && path.EndsWith(".java", StringComparison.OrdinalIgnoreCase);
}
