namespace TordaTia.Plugin.Java;

/// <summary>
/// The loaded state of a MIDP midlet project: its descriptor, its folder layout, and the build
/// outputs the tools read from. Derived, never stored – the folder <em>is</em> the project.
/// </summary>
/// <param name="Directory">The project's root folder – the one the <c>.jad</c> sits in.</param>
/// <param name="DescriptorPath">The <c>.jad</c>, which is the JAR manifest in JAD form.</param>
/// <param name="Attributes">Every attribute declared in the descriptor.</param>
internal sealed record MidletProject(string Directory, string DescriptorPath, IReadOnlyDictionary<string, string> Attributes)
{
    /// <summary>Where the sources live.</summary>
    public const string SourceFolder = "src";

    /// <summary>Non-source content packaged into the JAR. A folder that may be absent.</summary>
    public const string ResourceFolder = "res";

    /// <summary>The bootclasspath libraries. A folder that may be absent.</summary>
    public const string LibraryFolder = "lib";

    /// <summary>Build outputs: compiled classes, preverified classes, the JAR's staging tree.</summary>
    public const string BuildFolder = "bin";

    /// <summary>What ships: the JAR and a copy of the descriptor with its <c>JAR-URL</c> pointing at it.</summary>
    public const string DistFolder = "dist";

    /// <summary>The configuration a suite runs on when its descriptor names none.</summary>
    public const string DefaultConfiguration = "CLDC-1.1";

    /// <summary>The profile a suite runs on when its descriptor names none.</summary>
    public const string DefaultProfile = "MIDP-2.0";

    /// <summary>The descriptor's file name without its extension, which the outputs are named after.</summary>
    public string FileName => Path.GetFileNameWithoutExtension(DescriptorPath);

    /// <summary>The suite name – falls back to <see cref="FileName"/>.</summary>
    public string Name => Attributes.TryGetValue("MIDlet-Name", out string name) && name.Length > 0 ? name : FileName;

    /// <summary>The CLDC configuration the suite runs on.</summary>
    public string Configuration => Attributes.TryGetValue("MicroEdition-Configuration", out string name)
        && name.Length > 0 ? name.Trim() : DefaultConfiguration;

    /// <summary>The MIDP profile the suite runs on.</summary>
    public string Profile => Attributes.TryGetValue("MicroEdition-Profile", out string name)
        && name.Length > 0 ? name.Trim() : DefaultProfile;

    /// <summary>Every midlet the descriptor declares – empty for a library suite that has none.</summary>
    public IReadOnlyList<Midlet> Midlets => new MidletSuite(DescriptorPath, (string?)null, Attributes).Midlets;

    /// <summary>The optional APIs the suite declares an intent to link against – empty for a suite
    /// that only uses the configuration and profile its <c>MicroEdition-*</c> attributes name.</summary>
    public IReadOnlyList<JavaMeApi> OptionalApis => JavaMeApis.Parse(
        Attributes.GetValueOrDefault("Ixsavia-Device-APIs"), out _);

    /// <summary>
    /// The names the descriptor's device-API attribute carries that TordaTia doesn't know.
    /// </summary>
    public IReadOnlyList<string> UnknownApis
    {
        get
        {
            // The attribute is parsed anew on every access, and the known APIs it yields are
            // dropped here.
            JavaMeApis.Parse(Attributes.GetValueOrDefault("Ixsavia-Device-APIs"), out IReadOnlyList<string> unknown);
            return unknown;
        }
    }

    /// <summary>A library suite declares no midlet of its own.</summary>
    public bool IsLibrary => !Attributes.ContainsKey("MIDlet-1");

    /// <summary>Where the compiler writes class files, and what the JAR is built from.</summary>
    public string ClassesDirectory => Path.Combine(Directory, BuildFolder, "classes");

    /// <summary>The JAR this project ships.</summary>
    public string JarPath => Path.Combine(Directory, DistFolder, FileName + ".jar");

    /// <summary>The descriptor the device installs alongside the JAR.</summary>
    public string JadPath => Path.Combine(Directory, DistFolder, FileName + ".jad");

    /// <summary>Every JAR under <see cref="LibraryFolder"/>, in name order.</summary>
    public IReadOnlyList<string> Libraries => System.IO.Directory.Exists(Path.Combine(Directory, LibraryFolder))
        ? [.. System.IO.Directory.EnumerateFiles(Path.Combine(Directory, LibraryFolder), "*.jar").Order(StringComparer.OrdinalIgnoreCase)]
        : [];

    /// <summary>The directory's single <c>.jad</c>, or none – none means it isn't a midlet project,
    /// more than one means nothing here picks which is the suite's and the project is left unread.
    /// A folder without a <c>src</c> folder isn't a midlet project either.</summary>
    public static string? FindDescriptor(string folder)
    {
        // This is checked first, so a folder without src is never searched for descriptors.
        if (!System.IO.Directory.Exists(Path.Combine(folder, SourceFolder)))
        {
            return null;
        }
        // More than one .jad can't be told apart; two is as many needed to know.
        List<string> descriptors = [.. System.IO.Directory.EnumerateFiles(folder, "*.jad").Take(2)];
        // None and two both give null, so Find's upward walk passes over an ambiguous folder and
        // goes on to its parent.
        return descriptors.Count == 1 ? descriptors[0] : null;
    }

    public static MidletProject Load(string descriptorPath)
    {
        // The path is made absolute so Directory is a full path and the directory name below
        // always has a parent to return.
        descriptorPath = Path.GetFullPath(descriptorPath);
        // The whole descriptor is read as UTF-8, and every attribute in it is kept.
        return new MidletProject(Path.GetDirectoryName(descriptorPath)!, descriptorPath,
            MidletSuite.ParseAttributes(File.ReadAllText(descriptorPath, System.Text.Encoding.UTF8)));
    }

    /// <summary>
    /// The midlet project behind a file the user opened or a launcher target – the descriptor
    /// itself, or any folder file with a descriptor alongside it. <see langword="null"/> for a plain
    /// workspace with none.
    /// </summary>
    public static MidletProject? Find(BuildContext context)
    {
        // A startup project decides alone. If it isn't a usable descriptor, the result is null
        // without looking at the active file or the workspace.
        if (context.StartupProject is { } startup)
        {
            // The startup file must be the only .jad in its folder, with a src folder beside it.
            // Paths are compared in full and ignoring case.
            return startup.EndsWith(".jad", StringComparison.OrdinalIgnoreCase)
                && Path.GetDirectoryName(startup) is { } folder
                && FindDescriptor(folder) is { } descriptor
                && string.Equals(Path.GetFullPath(descriptor), Path.GetFullPath(startup), StringComparison.OrdinalIgnoreCase)
                ? Load(descriptor)
                : null;
        }
        if (context.ActiveFile is { } active)
        {
            // The walk goes from the active file's folder upward, so the nearest descriptor wins
            // over one further up.
            for (string? folder = Path.GetDirectoryName(active); folder is not null; folder = Path.GetDirectoryName(folder))
            {
                if (FindDescriptor(folder) is { } descriptor)
                {
                    return Load(descriptor);
                }
                // The walk stops once the workspace root has been checked. Trailing separators are
                // trimmed so a root given with one still matches. Without a workspace root the
                // walk goes on to the top of the file system.
                if (context.WorkspaceRoot is { } root && string.Equals(
                    folder.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }
        }
        // This is reached with no active file or when the walk found nothing. If the walk already
        // checked the workspace root, this finds nothing new.
        return context.WorkspaceRoot is { } directory && FindDescriptor(directory) is { } found ? Load(found) : null;
    }

    /// <summary>Whether a file sits directly in <see cref="BuildFolder"/> or <see cref="DistFolder"/>,
    /// and so belongs to build output rather than to the project.</summary>
    public static bool IsInBuildOutput(string path)
    {
        string[] parts = path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Only the immediate parent counts, and it is matched case-sensitively. dist/App.jar is
        // output, bin/classes/A.class is not, and a bare file name never is.
        return parts.Length >= 2
            && parts[^2] is BuildFolder or DistFolder;
    }
}
