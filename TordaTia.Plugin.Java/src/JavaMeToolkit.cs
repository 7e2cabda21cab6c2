using System.IO.Compression;
using System.Security;
using System.Text;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

/// <summary>
/// How MIDlets are built: Eclipse's ECJ compiler and MicroEmulator's CLDC,
/// MIDP and optional API jars.
///
/// A MIDlet built for MIDP-1.0 compiles against MIDP 2.0's classes, so a call
/// to a MIDP 2.0 method is not caught at build time.
/// </summary>
internal sealed class JavaMeToolkit
{
    /// <summary>
    /// Both versions are part of the install directory's name, so changing either installs into a
    /// fresh directory.
    /// </summary>
    private const string Ecj = "3.38.0";
    private const string MicroEmu = "2.0.4";
    private const string Maven = "https://repo1.maven.org/maven2";

    private readonly IPluginContext _context;
    private readonly FreeJ2meApis? _freeJ2meApis;
    /// <summary>
    /// This is captured at construction, so a restart is posted to the creating thread's context.
    /// When that thread has none, the command runs on the caller's thread.
    /// </summary>
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;

    public JavaMeToolkit(IPluginContext context, FreeJ2meApis? freeJ2meApis = null)
    {
        _context = context;
        _freeJ2meApis = freeJ2meApis;

        Install = new EmulatorInstall(
            _context, "Java ME build tools",
            "Eclipse's ECJ compiler, EPL 2.0, and MicroEmulator's CLDC, MIDP and optional API classes, LGPL",
            "3.6 MB",
            Path.Combine(context.DataDirectory, "javame", "toolkit-ecj" + Ecj + "-microemu" + MicroEmu),
            [
                new PinnedFile(new Uri($"{Maven}/org/eclipse/jdt/ecj/{Ecj}/ecj-{Ecj}.jar"),
                    "97c566b120009c203a2fc8b291f4a9adbc171cf1ccb70f06f6b4e1828c00ce8e", "ecj.jar"),
                new PinnedFile(new Uri($"{Maven}/org/microemu/cldcapi10/{MicroEmu}/cldcapi10-{MicroEmu}.jar"),
                    "6b5753c830a966d91cbfcd5cde223a6899c6c69f021a8e38a429cec967bc290d", "cldcapi10.jar"),
                new PinnedFile(new Uri($"{Maven}/org/microemu/cldcapi11/{MicroEmu}/cldcapi11-{MicroEmu}.jar"),
                    "f86f41bfb4097e4bd9cdfeca528960f6977cbda0f5785342adef9909a6a3baef", "cldcapi11.jar"),
                new PinnedFile(new Uri($"{Maven}/org/microemu/midpapi20/{MicroEmu}/midpapi20-{MicroEmu}.jar"),
                    "b7f6ed5e0344c7000643ecc114e6edff3587e8e77face546af0e12ffd6dbe826", "midpapi20.jar"),
                .. JavaMeApis.MicroEmuJars
            ],
            "Building MIDlet projects");
    }

    public EmulatorInstall Install { get; }

    public string Compiler => Install.PathOf("ecj.jar");

    /// <summary>
    /// What one configuration and profile build against: the CLDC jar for the
    /// <c>MicroEdition-Configuration</c>, plus <c>midpapi20.jar</c> for every
    /// MIDP profile, with a note when the profile is MIDP-1.0.
    /// </summary>
    public static (IReadOnlyList<string> Files, string? Note) Apis(string configuration, string profile)
    {
        // Matching is case-insensitive, so "cldc-1.1" is accepted.
        var configurationJar = configuration.ToUpperInvariant() switch
        {
            "CLDC-1.0" => "cldcapi10.jar",
            "CLDC-1.1" => "cldcapi11.jar",
            _ => throw new InvalidDataException("MicroEdition-Configuration is " + configuration +
                "; MIDlet projects build for CLDC-1.0 or CLDC-1.1."),
        };

        string? note = profile.ToUpperInvariant() switch
        {
            "MIDP-2.0" or "MIDP-2.1" => null,
            "MIDP-1.0" => "MIDP-1.0 is compiled against MIDP 2.0's classes, so MIDP 2.0 calls aren't caught at build time.",
            _ => throw new InvalidDataException("MicroEdition-Profile is " + profile +
                "; MIDlet projects build for MIDP-1.0, MIDP-2.0 or MIDP-2.1."),
        };

        // Every MIDP profile, MIDP-1.0 included, gets midpapi20.jar.
        return ([configurationJar, "midpapi20.jar"], note);
    }

    /// <summary>
    /// One project's API jars: its configuration's and profile's, then
    /// whatever optional APIs it names.
    /// </summary>
    public IReadOnlyList<string> ApiPaths(MidletProject project)
    {
        // The note is discarded here; BuildAsync prints it.
        var (files, _) = Apis(project.Configuration, project.Profile);

        // An optional API with no Jar and no FreeJ2meApis gives null, and OfType drops it from the
        // list.
        return files.Select(Install.PathOf)
            .Concat(project.OptionalApis.Select(OptionalPath).OfType<string>())
            .ToList();
    }

    private string? OptionalPath(JavaMeApi api) => api.Jar is { } jar
        ? Install.PathOf(jar)
        : _freeJ2meApis?.PathOf(api);

    /// <summary>
    /// Eclipse's own description of the project beside the sources - its
    /// <c>.project</c> and <c>.classpath</c> - so the Java language server
    /// (which is Eclipse's JDT) checks them against the MicroEmulator API
    /// jars rather than against the host's Java. Written when they're absent
    /// or stale; returns whether anything was written, which means the server
    /// has to restart to read them.
    /// </summary>
    public bool WriteEclipseMetadata(MidletProject project)
    {
        // Without the toolkit nothing is written, and false means no restart.
        if (!Install.IsInstalled)
        {
            return false;
        }

        IReadOnlyList<string> apis;
        // An unsupported configuration or profile writes nothing here. The build reports that
        // error against the descriptor instead.
        try
        {
            apis = ApiPaths(project);
        }
        catch (InvalidDataException)
        {
            return false;
        }

        var directory = project.Directory;
        var wrote = WriteIfChanged(Path.Combine(directory, ".project"), EclipseProject(project.Name));
        // The |= operator evaluates every write, so a change to .project does not skip the
        // .classpath or prefs write.
        wrote |= WriteIfChanged(Path.Combine(directory, ".classpath"),
            EclipseClasspath(project, apis.Where(File.Exists).ToArray()));
        wrote |= WriteIfChanged(Path.Combine(directory, ".settings", "org.eclipse.jdt.core.prefs"),
            "eclipse.preferences.version=1\r\n" +
            "org.eclipse.jdt.core.compiler.codegen.targetPlatform=1.8\r\n" +
            "org.eclipse.jdt.core.compiler.compliance=1.8\r\n" +
            "org.eclipse.jdt.core.compiler.source=1.8\r\n" +
            "org.eclipse.jdt.core.compiler.problem.forbiddenReference=warning");

        return wrote;
    }

    /// <summary>
    /// Writes the project's Eclipse metadata and, when anything changed,
    /// restarts the Java language server so it's read. Safe to call with
    /// nothing installed.
    /// </summary>
    public void UpdateLanguageServer(MidletProject project, IOutputPane? output)
    {
        // The server restarts only when a file actually changed, so repeated builds with unchanged
        // metadata leave it running.
        if (!WriteEclipseMetadata(project))
        {
            return;
        }

        (output ?? _context.Output.GetPane("Java"))
            .WriteLine("Wrote the project's .project and .classpath for the Java language server, which restarts to read them.");
        PostRestart();
    }

    internal static string EclipseProject(string name) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
        "<projectDescription>\r\n" +
        "\t<name>" + SecurityElement.Escape(name) + "</name>\r\n" +
        "\t<comment>A MIDlet project; written by TordaTia Studio from the .jad.</comment>\r\n" +
        "\t<projects/>\r\n" +
        "\t<buildSpec>\r\n" +
        "\t\t<buildCommand>\r\n" +
        "\t\t\t<name>org.eclipse.jdt.core.javabuilder</name>\r\n" +
        "\t\t\t<arguments/>\r\n" +
        "\t\t</buildCommand>\r\n" +
        "\t</buildSpec>\r\n" +
        "\t<natures>\r\n" +
        "\t\t<nature>org.eclipse.jdt.core.javanature</nature>\r\n" +
        "\t</natures>\r\n" +
        "</projectDescription>";

    internal static string EclipseClasspath(MidletProject project, IReadOnlyList<string> apis)
    {
        // Eclipse's paths are written with forward slashes, like everywhere else
        // in its metadata.
        string Attribute(string value) => SecurityElement.Escape(value.Replace('\\', '/'))!;

        var text = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>").Append('\n')
            .Append("<classpath>\n");
        text.Append("\t<classpathentry kind=\"src\" path=\"src\"/>").Append('\n');
        foreach (var api in apis)
        {
            // API paths are the install's full paths, while library paths below are relative to
            // the project directory.
            text.Append($"\t<classpathentry kind=\"lib\" path=\"{Attribute(api)}\"/>").Append('\n');
        }

        foreach (var library in project.Libraries)
        {
            text.Append($"\t<classpathentry kind=\"lib\" path=\"{Attribute(Path.GetRelativePath(project.Directory, library))}\"/>").Append('\n');
        }

        text.Append("\t<classpathentry kind=\"output\" path=\"bin/jdt\"/>").Append('\n');
        return text.Append("</classpath>\n").ToString();
    }

    private static bool WriteIfChanged(string path, string text)
    {
        // Text is compared and written with LF endings and exactly one trailing newline, so the
        // CRLF strings built here match a file written earlier and do not count as a change.
        text = text.ReplaceLineEndings("\n").TrimEnd('\n') + '\n';
        if (File.Exists(path) && File.ReadAllText(path) == text)
        {
            return false;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return true;
    }

    private void PostRestart()
    {
        if (_ui is null)
        {
            // The command's task is not awaited, and its result and any failure are discarded.
            _ = _context.Commands.ExecuteAsync("tools.restartLanguageServers");
        }
        else
        {
            _ui.Post(_ => _ = _context.Commands.ExecuteAsync("tools.restartLanguageServers"), null);
        }
    }

    /// <summary>
    /// Compiles the project's sources and writes its JAR. Returns the
    /// compiler's exit code.
    /// </summary>
    public async Task<int> BuildAsync(MidletProject project, IOutputPane output, CancellationToken cancellationToken)
    {
        // -1 means the tools, optional APIs or Java are missing, 1 means a bad descriptor, and any
        // other value is the compiler's own exit code.
        if (!await Install.EnsureAsync(output))
        {
            return -1;
        }

        try
        {
            // The descriptor is checked here first, so the ApiPaths call below, given the same
            // values, does not throw.
            var note = Apis(project.Configuration, project.Profile).Note;
            if (note is not null)
            {
                output.WriteLine(note);
            }
        }
        catch (InvalidDataException error)
        {
            output.WriteLine(Path.GetFileName(project.DescriptorPath) + ": " + error.Message);
            return 1;
        }

        if (project.UnknownApis.Count > 0)
        {
            output.WriteLine($"{Path.GetFileName(project.DescriptorPath)}: Ixsavia-Device-APIs lists " +
                $"{string.Join(", ", project.UnknownApis)}, which isn't an API TordaTia Studio knows; " +
                $"it's left out. The APIs are {JavaMeApis.Format(JavaMeApis.All)}.");
        }

        // FreeJ2meApis is needed only for APIs that carry Packages. A project that has such an API
        // but no FreeJ2meApis fails here.
        if (project.OptionalApis.Any(a => a.Packages is not null)
            && (_freeJ2meApis is null || !await _freeJ2meApis.EnsureAsync(project.OptionalApis, output)))
        {
            return -1;
        }

        var apis = ApiPaths(project);

        var java = EmulatorJava.Find(_context.Settings);
        if (java is null)
        {
            output.WriteLine("No Java was found to run the compiler. Install a JDK (17 or newer), or set Tools › Options › Java › Java for Java ME.");
            return -1;
        }

        // The language server may have opened the project before the API jars
        // were installed, so its metadata is brought up to date now that they are.
        UpdateLanguageServer(project, output);

        if (Directory.Exists(project.ClassesDirectory))
        {
            // Deleting first, because a class that's gone from the sources has to
            // go from the MIDlet too.
            Directory.Delete(project.ClassesDirectory, true);
        }

        Directory.CreateDirectory(project.ClassesDirectory);
        var sources = Path.Combine(project.Directory, "src");
        output.WriteLine(project.OptionalApis.Count == 0
            ? $"Building {project.Name} for {project.Configuration} / {project.Profile}"
            : $"Building {project.Name} for {project.Configuration} / {project.Profile} with {JavaMeApis.Format(project.OptionalApis)}");
        // With no .java sources the compiler is skipped, and the JAR is still packaged from res
        // and the libraries.
        if (Directory.Exists(sources) && Directory.EnumerateFiles(sources, "*.java", SearchOption.AllDirectories).Any())
        {
            int code = await ProcessRunner.RunAsync(
                java, ["-jar", Compiler, .. CompilerArguments(project, apis,
                    Path.GetRelativePath(project.Directory, project.ClassesDirectory))],
                project.Directory, output, cancellationToken);
            if (code != 0)
            {
                return code;
            }
        }

        Package(project);
        output.WriteLine(project.IsLibrary
            ? "Built " + project.JarPath
            : $"Built {project.JadPath} and {Path.GetFileName(project.JarPath)}");
        return 0;
    }

    /// <summary>
    /// What the compiler is given. The API jars are the bootclasspath, so the
    /// sources compile against the device's classes rather than the host's;
    /// the project's libraries are the classpath.
    /// </summary>
    internal static string[] CompilerArguments(MidletProject project, IReadOnlyList<string> apis, string classes)
    {
        // No -classpath is passed when there are no libraries.
        string[] classpath = project.Libraries.Count > 0
            ? ["-classpath", string.Join(Path.PathSeparator,
                project.Libraries.Select(l => Path.GetRelativePath(project.Directory, l)))]
            : [];

        return
        [
            "-source", "1.3", "-target", "cldc1.1", "-encoding", "UTF-8",

            // -Xemacs prints each diagnostic on one line rather than with a
            // caret under the offending code.
            "-g", "-Xemacs", "-bootclasspath", string.Join(Path.PathSeparator, apis),
            .. classpath,
            "-d", classes,
            "src"
        ];
    }

    /// <summary>
    /// Writes the project's jar. Application projects also write a .jad to
    /// launch it; library projects only build the JAR.
    /// </summary>
    internal static void Package(MidletProject project)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(project.JarPath)!);

        // The JAR's own URL and size, and the studio's Ixsavia- attributes,
        // stay out of the manifest.
        var attributes = project.Attributes
            .Where(a => a.Key is not ("MIDlet-Jar-URL" or "MIDlet-Jar-Size")
            && !a.Key.StartsWith("Ixsavia-", StringComparison.Ordinal))
            .ToList();
        // Configuration and profile are appended only when the descriptor does not set them, after
        // the copied attributes.
        if (!project.Attributes.ContainsKey("MicroEdition-Configuration"))
        {
            attributes.Add(new("MicroEdition-Configuration", project.Configuration));
        }

        if (!project.Attributes.ContainsKey("MicroEdition-Profile"))
        {
            attributes.Add(new("MicroEdition-Profile", project.Profile));
        }

        // Keyed ordinally, since JAR entry names are case-sensitive; the first
        // entry under a name wins.
        var added = new HashSet<string>(StringComparer.Ordinal);

        // Built under a temporary name and moved into place once complete, so
        // nothing reading the JAR sees one half written.
        var partial = project.JarPath + ".partial";
        File.Delete(partial);
        using (var archive = ZipFile.Open(partial, ZipArchiveMode.Create))
        {
            void Add(string name, Stream content)
            {
                if (!added.Add(name))
                {
                    return;
                }

                using var entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                content.CopyTo(entry);
            }

            // The first entry under a name wins, so the manifest comes first and no copy can
            // replace it. Class files also take precedence over res files, and both over library
            // entries with the same name.
            Add("META-INF/MANIFEST.MF", new MemoryStream(Encoding.UTF8.GetBytes(Manifest(attributes))));
            foreach (var folder in new[] { project.ClassesDirectory, Path.Combine(project.Directory, "res") })
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                // Sorted, so the entries are always in the same order.
                foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                {
                    using var content = File.OpenRead(file);
                    Add(Path.GetRelativePath(folder, file).Replace('\\', '/'), content);
                }
            }

            foreach (var library in project.Libraries)
            {
                using var libraryArchive = ZipFile.OpenRead(library);
                // Entries with an empty Name are directories, and they are skipped.
                foreach (var entry in libraryArchive.Entries.Where(e => e.Name.Length > 0
                    // A library's META-INF, its manifest among it, has no
                    // place in the application's JAR.
                    && !e.FullName.StartsWith("META-INF/", StringComparison.OrdinalIgnoreCase)))
                {
                    using var content = entry.Open();
                    Add(entry.FullName, content);
                }
            }
        }

        // An existing JAR at the target path is overwritten.
        File.Move(partial, project.JarPath, true);
        if (project.IsLibrary)
        {
            return;
        }

        var descriptor = new StringBuilder();
        // The descriptor gets the same filtered attributes as the manifest, one LF-ended line
        // each, with no 72-byte wrapping.
        foreach (var (key, value) in attributes)
        {
            descriptor.Append($"{key}: {value}\n");
        }

        descriptor.Append($"MIDlet-Jar-URL: {Path.GetFileName(project.JarPath)}\n");
        // The size is read after the archive is disposed and moved into place, so it is the final
        // JAR's length.
        descriptor.Append($"MIDlet-Jar-Size: {new FileInfo(project.JarPath).Length}\n");
        File.WriteAllText(project.JadPath, descriptor.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// The JAR manifest's rules: lines are CRLF, limited to 72 bytes, and
    /// continued lines start with a space.
    /// </summary>
    internal static string Manifest(IEnumerable<KeyValuePair<string, string>> attributes)
    {
        var text = new StringBuilder("Manifest-Version: 1.0\r\n");
        foreach (var (key, value) in attributes)
        {
            var line = Encoding.UTF8.GetBytes(key + ": " + value);
            var offset = 0;
            var width = 72;
            while (offset < line.Length)
            {
                // Never split a multi-byte character across two lines.
                var n = Math.Min(width, line.Length - offset);
                // A byte whose top two bits are 10 is a UTF-8 continuation byte, so the cut moves
                // back until the next line starts on a character's first byte. If a two-byte
                // character sits at bytes 71 and 72, n drops from 72 to 71 and the whole character
                // goes on the next line.
                while (offset + n < line.Length && (line[offset + n] & 0xC0) == 0x80)
                {
                    n--;
                }

                if (offset > 0)
                {
                    text.Append(' ');
                }

                text.Append(Encoding.UTF8.GetString(line, offset, n)).Append("\r\n");
                offset += n;
                // An 80-byte attribute becomes 72 bytes, then a line of a space and the remaining
                // 8.
                width = 71;  // The continuation's leading space counts.
            }
        }

        // The manifest ends with an empty line after its last attribute.
        return text.Append("\r\n").ToString();
    }

    public static void Clean(MidletProject project, IOutputPane output)
    {
        // The JAR's whole directory is deleted, including anything else in it.
        foreach (var path in new[] { project.ClassesDirectory, Path.GetDirectoryName(project.JarPath)! })
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
                output.WriteLine("Deleted " + path);
            }
        }
    }
}
