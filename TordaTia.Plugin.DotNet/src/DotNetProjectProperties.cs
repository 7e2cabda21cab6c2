/*
 * Builds a project's property pages from its parsed project file, plus values it inherits from
 * elsewhere, and writes edits back. The constructor chooses the pages: Application, Build and
 * Package for every project, a Mobile page for Android or iOS targets, and an iOS Signing page for
 * iOS. Options start blank, and their descriptions note any inherited value; GetValue supplies
 * each option's current value according to its kind. SaveAsync loads the file again, turns each
 * change into a property string or null through ToProperty, and saves it.
 */
using TordaTia.Sdk;
using Avalonia.Controls;

namespace TordaTia.Plugin.DotNet;

/// <summary>The project's property pages, reading and writing its .*proj's own properties.</summary>
internal sealed class DotNetProjectProperties : IProjectProperties
{
    /// <summary>
    /// The choice meaning "no property"; ToProperty turns it into null.
    /// </summary>
    public const string NotSet = "(not set)";
    /// <summary>
    /// The fixed list offered when the project has a single TargetFramework.
    /// </summary>
    private static readonly string[] Frameworks = ["net10.0", "net9.0", "net8.0", "netstandard2.1", "netstandard2.0"];
    private readonly string _path;
    private readonly ProjectFile _file;
    /// <summary>
    /// Values that apply without being in this file; used for flags and for the notes in option
    /// descriptions.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _inherited;

    public DotNetProjectProperties(string path, ProjectFile file, IReadOnlyDictionary<string, string> inherited)
    {
        _path = path;
        _file = file;
        _inherited = inherited;
        var name = Path.GetFileNameWithoutExtension(path);
        Title = name + " Properties";
        // A TargetFrameworks property switches the Application page to free text in place of the
        // single-framework choice.
        var multi = file.Get("TargetFrameworks") is not null;
        var pages = new List<OptionsPage>
        {
            new("Application",
            [
                multi
                    ? Text("TargetFrameworks", "Target frameworks", "net10.0;net8.0")
                    : Choice("TargetFramework", "Target framework", Frameworks, allowNotSet: false),
                Choice("OutputType", "Output type", ["Library", "Exe", "WinExe"], allowNotSet: true),
                Text("AssemblyName", "Assembly name", name),
                Text("RootNamespace", "Default namespace", name)
            ]),
            new("Build",
            [
                Choice("Nullable", "Nullable reference types", ["enable", "disable", "warnings", "annotations"], allowNotSet: true),
                Choice("ImplicitUsings", "Implicit global usings", ["enable", "disable"], allowNotSet: true),
                Text("LangVersion", "Language version", "default (for the target framework)"),
                Flag("TreatWarningsAsErrors", "Treat warnings as errors"),
                Flag("AllowUnsafeBlocks", "Allow unsafe code"),
                Text("DefineConstants", "Conditional compilation symbols", "TRACE;MY_SYMBOL")
            ]),
            new("Package",
            [
                Text("PackageId", "Package ID", name),
                Text("Version", "Version", "1.0.0"),
                Text("Authors", "Authors", name),
                Text("Description", "Description", ""),
                Flag("GeneratePackageOnBuild", "Create a NuGet package on build")
            ])
        };
        // Inserted at index 1, so Mobile follows Application; when both extra pages are added, iOS
        // Signing then lands at index 2, right after Mobile.
        if (IsMobile(path))
            pages.Insert(1, new OptionsPage("Mobile",
            [
                // the app's display name; the assembly is the .*proj's AssemblyName, shown on Application
                Text("ApplicationTitle", "App title", name),
                Text("ApplicationId", "Application ID", "com.companyname." + name.ToLowerInvariant(),
                    "Android's package name (and iOS' bundle id): reverse domain, unique to the app."),
                Text("ApplicationDisplayVersion", "Version", "1.0",
                    "The version people see (Android's versionName)."),
                Text("ApplicationVersion", "Version code", "1",
                    "A whole number, higher in each release (Android's versionCode).")
            ]));
        if (DotNetIosProvider.IosFramework(path) is not null)
            pages.Insert(2, IosSigningPage());
        Pages = pages;
    }

    /// <summary>The iOS signing choices: on a Mac, lists of the keychain's signing identities and the
    ///   provisioning profiles; elsewhere they're simply typed.</summary>
    private OptionsPage IosSigningPage()
    {
        // Off macOS the keychain can't be read, so both values are typed as free text.
        if (!OperatingSystem.IsMacOS())
            return new("iOS Signing",
            [
                Text("CodesignKey", "Signing identity", "Apple Development: Your Name (TEAMID)",
                    "The certificate's name in the keychain, such as \"Apple Distribution: Your Name (TEAMID)\". Xcode › Settings › Accounts makes one. Read from the keychain when this is opened on a Mac."),
                Text("CodesignProvision", "Provisioning profile", "",
                    "The provisioning profile's name. Xcode downloads them; developer.apple.com makes them.")
            ]);
        // On a Mac the identities and profiles are read once, when the pages are built.
        return new("iOS Signing",
        [
            Choice("CodesignKey", "Signing identity", DotNetIosSigning.Identities().ToArray(), allowNotSet: true,
                "The certificate's name in the keychain, such as \"Apple Distribution: Your Name (TEAMID)\". Xcode › Settings › Accounts makes one."),
            Choice("CodesignProvision", "Provisioning profile", DotNetIosSigning.Profiles().ToArray(), allowNotSet: true,
                "The provisioning profile's name. Xcode downloads them; developer.apple.com makes them.")
        ]);
    }

    /// <summary>
    /// True when any declared framework contains "-android" or "-ios", ignoring case, such as
    /// "net9.0-android".
    /// </summary>
    internal static bool IsMobile(string project) =>
        DotNetBuildProvider.DeclaredFrameworks(project).Any(f =>
            f.Contains("-android", StringComparison.OrdinalIgnoreCase) ||
            f.Contains("-ios", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The keys of every option the pages can show, the mobile and signing ones included.
    /// </summary>
    public static readonly string[] PropertyNames =
    [
        "TargetFramework", "TargetFrameworks", "OutputType", "AssemblyName", "RootNamespace",
        "Nullable", "ImplicitUsings", "LangVersion", "TreatWarningsAsErrors", "AllowUnsafeBlocks", "DefineConstants",
        "PackageId", "Version", "Authors", "Description", "GeneratePackageOnBuild",
        // the mobile page
        "ApplicationTitle", "ApplicationId", "ApplicationDisplayVersion", "ApplicationVersion",
        // the signing choices, for an iOS app
        "CodesignKey", "CodesignProvision"
    ];

    public string Title { get; }
    public IReadOnlyList<OptionsPage> Pages { get; }

    public object? GetValue(string key)
    {
        // First throws InvalidOperationException when no page has an option with this key.
        var option = Pages.SelectMany(p => p.Options).First(o => o.Key == key);
        var fromFile = _file.Get(key);
        // Only flags fall back to the inherited value, so an inherited "True" reads as checked.
        // Choices show NotSet and text shows "" when the file lacks the key.
        return option switch
        {
            BoolOption => string.Equals(fromFile ?? _inherited.GetValueOrDefault(key), "true", StringComparison.OrdinalIgnoreCase),
            ChoiceOption => fromFile ?? NotSet,
            _ => fromFile ?? ""
        };
    }

    public Task SaveAsync(IReadOnlyDictionary<string, object> changes, CancellationToken cancellationToken)
    {
        // Loads the file from disk again in place of reusing the _file read at construction, then
        // applies every change before one save.
        var file = ProjectFile.Load(_path);
        foreach (var (key, value) in changes)
            file.Set(key, ToProperty(key, value));
        file.Save(_path);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Examples: true gives "true"; false gives "false" if the inherited value is "true", otherwise
    /// null; NotSet or whitespace gives null; "  net9.0 " gives "net9.0".
    /// </summary>
    private string? ToProperty(string key, object value) => value switch
    {
        // a flag left unset is removed - but if it's set elsewhere (an SDK default or
        // Directory.Build.props), unsetting it needs an explicit 'false' to override that
        bool b => b ? "true" : string.Equals(_inherited.GetValueOrDefault(key), "true", StringComparison.OrdinalIgnoreCase) ? "false" : null,
        string s when s == NotSet => null,
        string s when s.Trim().Length == 0 => null,
        string s => s.Trim(),
        _ => value.ToString()
    };

    private ChoiceOption Choice(string key, string label, string[] choices, bool allowNotSet, string? description = null)
    {
        var fromFile = _file.Get(key);
        // NotSet heads the list when allowed or when the file has no value. So a missing
        // TargetFramework still shows NotSet, even though allowNotSet is false.
        var all = (allowNotSet || fromFile is null ? new[] { NotSet } : Array.Empty<string>())
            .Concat(choices).ToList();
        // A file value not in the list is added so it can still be shown: "net7.0" goes at index 0
        // when NotSet isn't allowed, and at index 1, after NotSet, when it is.
        if (fromFile is not null && !all.Contains(fromFile)) all.Insert(allowNotSet ? 1 : 0, fromFile);
        // An inherited-value note takes the place of the given description.
        return new ChoiceOption(key, label, all, fromFile ?? NotSet) { Description = InheritedNote(key) ?? description! };
    }

    /// <summary>
    /// Starts empty; GetValue supplies the file's value, and the placeholder shows only a hint.
    /// </summary>
    private StringOption Text(string key, string label, string placeholder, string? description = null) =>
        new(key, label, "") { Placeholder = placeholder, Description = InheritedNote(key) ?? description! };

    /// <summary>
    /// Starts false; the real state comes from GetValue.
    /// </summary>
    private BoolOption Flag(string key, string label) =>
        new(key, label, false) { Description = InheritedNote(key)! };

    /// <summary>
    /// Returns a note only when the file lacks the key and the inherited value is non-empty, for
    /// example "currently enable" for an inherited Nullable.
    /// </summary>
    private string? InheritedNote(string key)
    {
        if (_file.Get(key) is not null || _inherited.GetValueOrDefault(key) is not { Length: > 0 } value) return null;
        return "Not set in this project file; currently " + value + " (from the SDK defaults or Directory.Build.props).";
    }
}
