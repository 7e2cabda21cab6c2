/*
 * Holds the iOS provider's build-side helpers: choosing the runtime identifier, finding the built
 * .app bundle from the OutputPath and AssemblyName that MSBuild reports, and checking the Mac's
 * toolchain before a build. BuildForAsync runs the checks in a fixed order: Xcode is present, the
 * ios workload is installed, then the Xcode version matches the project's RecommendedXcodeVersion.
 * The version check reads the _xcodeVersion that the first check stores. The provider's fields
 * cache only successes, so a failed check runs again on the next build once the user has fixed the
 * Mac. The parsing of xcode-select, xcodebuild and version.plist output is done in static methods
 * that take text or a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet
{
    partial class DotNetIosProvider
    {
        /// <summary>
        /// The simulator's runtime for the host's architecture, or a physical device's (`ios-arm64`).
        /// </summary>
        internal static string Rid(DeviceInfo? device, Architecture? host = null) => device?.Kind is DeviceKind.Physical
            ? "ios-arm64" : (host ?? RuntimeInformation.OSArchitecture) == Architecture.Arm64 ? "iossimulator-arm64" : "iossimulator-x64";

        /// <summary>The project's .app bundle, as its build reports it (<c>OutputPath</c>; <c>AssemblyName</c> names the bundle, which a project can rename).</summary>
        private static async Task<string?> AppAsync(string project, string framework, string rid, string[] configuration,
            IOutputPane output, CancellationToken cancellationToken)
        {
            // The query must use the same framework, runtime identifier and configuration as the
            // build, because OutputPath depends on all three.
            string[] properties =
            [
                $"-p:TargetFramework={framework}",
                $"-p:RuntimeIdentifier={rid}",
                ..DotNetAndroidProvider.MsBuildProperties([..configuration])
            ];
            // Only these two properties are needed: the folder to search and the bundle's expected
            // name.
            var written = await DotNetAndroidProvider.PropertiesAsync(project, ["OutputPath", "AssemblyName"], properties, cancellationToken);

            // OutputPath is relative to the project file: joined onto the shell's folder it names a
            // folder that isn't the build's.
            string? folder = written.GetValueOrDefault("OutputPath") is { Length: > 0 } path
                ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, path.Replace('\\', Path.DirectorySeparatorChar)))
                : null;
            // An empty or missing OutputPath leaves folder null, and FindApp then returns null at
            // once.
            string? app = FindApp(folder, written.GetValueOrDefault("AssemblyName"));
            // A null result is reported here, so StartAsync can stop without writing its own
            // message.
            if (app is null)
                output.WriteLine($"The build made no app bundle (.app) in {folder ?? "its output folder"}.");
            return app;
        }

        /// <summary>The bundle the build made: named for the app, else the output folder's newest one.</summary>
        internal static string? FindApp(string? folder, string? assemblyName)
        {
            // Returns null when the folder is missing (for example, a build that wrote elsewhere)
            // rather than letting the enumeration throw.
            if (folder is null || !Directory.Exists(folder))
                return null;

            // A renamed bundle is tried first. With AssemblyName "MyApp", the path checked is
            // folder/MyApp.app.
            if (assemblyName is { Length: > 0 })
            {
                string named = Path.Combine(folder, $"{assemblyName}.app");
                if (Directory.Exists(named))
                    return named;
            }
            // If no bundle has the expected name, the most recently written *.app in the folder
            // wins. It returns null when there is none.
            return Directory.EnumerateDirectories(folder, "*.app").OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault();
        }

        /// <summary>
        /// The Xcode version the project's build recommends (<c>RecommendedXcodeVersion</c>) when it differs
        /// from the installed one, unless the project turns the check off (<c>ValidateXcodeVersion</c> false);
        /// null when they agree.
        /// </summary>
        internal static string? XcodeMismatch(string installed, string? recommended, string? validate) =>
            // Major and minor only: xcodebuild reports `Xcode 15.1`, the projects declare `15.1.0`.
            string.Equals(validate, "false", System.StringComparison.OrdinalIgnoreCase)
                || ParseVersion(installed) is not { } have
                || ParseVersion(recommended) is not { } want
                || (have.Major, have.Minor) == (want.Major, want.Minor)
                    ? null
                    : recommended;

        /// <summary>
        /// A bare major version is padded so that TryParse accepts it: "15" becomes "15.0". A null
        /// or unparseable string gives null, and XcodeMismatch then reports no mismatch.
        /// </summary>
        private static System.Version? ParseVersion(string? version) =>
            System.Version.TryParse(version is null || version.Contains('.') ? version : $"{version}.0", out var result) ? result : null;

        /// <summary>
        /// Builds the text for the dialog and the output pane. It first points to an installed
        /// Xcode that fits, then suggests an update in whichever direction the versions differ.
        /// </summary>
        internal static string XcodeMismatchMessage(string name, string installed, string wanted,
            string? developerFolder, IEnumerable<(string Path, string Version)> installedXcodes)
        {
            string selected = developerFolder is null ? $"Xcode {installed} is selected" : $"Xcode {installed} is selected ({developerFolder})";
            string heading = $"{name}'s .NET for iOS (the ios workload) builds with Xcode {wanted}, but {selected}, so it can't be built.\n\n";

            // Takes the first installed Xcode for which XcodeMismatch returns null against the
            // wanted version, so 15.1 matches a wanted 15.1.0. When none fits, the default tuple's
            // Path is null.
            string? app = installedXcodes.FirstOrDefault(x => XcodeMismatch(x.Version, wanted, null) is null).Path;
            if (app is not null)
                return heading + $"Xcode {wanted} is installed at {app}. Select it, then build again:\n\nsudo xcode-select -s {app}";

            // An older installed Xcode needs updating. Otherwise the other message is used; this
            // also happens when either version fails to parse, because a lifted comparison with
            // null is false.
            return heading + (ParseVersion(installed) < ParseVersion(wanted)
                ? $"Update Xcode to {wanted} (the Mac App Store, or developer.apple.com/download/all), open it once, then build again."
                : $"Update the ios workload to one for Xcode {installed} (dotnet workload update, in the Terminal), or install Xcode {wanted} alongside it (developer.apple.com/download/all) and select it with xcode-select.");
        }

        /// <summary>Every installed Xcode (its location, and the version its bundle declares).</summary>
        private static IEnumerable<(string Path, string Version)> InstalledXcodes()
        {
            // On a machine without /Applications the sequence is empty, and the message falls back
            // to update advice.
            if (!Directory.Exists("/Applications"))
                yield break;

            // Only top-level bundles named Xcode*.app are found, for example Xcode.app or
            // Xcode-15.1.app. Bundles whose plist can't be read are skipped.
            foreach (string bundle in Directory.EnumerateDirectories("/Applications", "Xcode*.app"))
            {
                if (XcodeBundleVersion(Path.Combine(bundle, "Contents", "version.plist")) is { } version)
                    yield return (bundle, version);
            }
        }

        /// <summary>The version a bundle's version.plist declares (<c>CFBundleShortVersionString</c>, e.g. <c>15.1</c>).</summary>
        internal static string? XcodeBundleVersion(string plist)
        {
            try
            {
                // A version.plist is a dict whose children alternate between key and value
                // elements. A missing root or dict gives an empty list.
                var entries = System.Xml.Linq.XDocument.Load(plist).Root?.Element("dict")?.Elements().ToList() ?? [];
                // The value is the element right after the matching key, so the index must not be
                // the last one.
                int key = entries.FindIndex(e => e.Name == "key" && e.Value == "CFBundleShortVersionString");
                return key >= 0 && key + 1 < entries.Count ? entries[key + 1].Value.Trim() : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                // An unreadable or malformed plist counts as having no version, which hides that
                // bundle instead of failing the build.
                return null;
            }
        }

        /// <summary>`xcode-select -p`'s folder: its only line, bar ones that don't name one.</summary>
        internal static string? DeveloperDirectory(string output) => output.Split('\n')
            .Select(l => l.Trim()).LastOrDefault(l => l.Length > 0 && !l.StartsWith('>'));

        /// <summary>`xcodebuild -version`'s version: its first line, in the legacy `Xcode 15.1` and the modern `Xcode 16.0 Build version ...` shapes alike.</summary>
        internal static string? XcodeVersion(string output)
        {
            // Leading blank lines or other text before the "Xcode " line are skipped.
            string? line = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("Xcode ", System.StringComparison.Ordinal));
            // Drops the word Xcode and keeps the first token: "Xcode 16.0" gives "16.0".
            string? version = line?[5..].Trim().Split(' ', '\t')[0];
            // A token that doesn't start with a digit is treated as unknown, which turns off the
            // version check.
            return version is { Length: > 0 } v && char.IsDigit(v[0]) ? v : null;
        }

        /// <summary>
        /// Sets _xcodeVersion and _developerFolder for the later checks. Only success is cached, so
        /// a missing Xcode is looked for again on every build.
        /// </summary>
        private async Task<bool> EnsureXcodeAsync(IOutputPane output, CancellationToken cancellationToken)
        {
            if (_xcodeChecked)
                return true;

            // `xcode-select -p` names the active developer folder (`Xcode.app/Contents/Developer`)
            // and exits non-zero without Xcode.
            var path = new DotNetAndroidProvider.CapturePane();
            // A non-zero exit means Xcode is not selected. Its output is then ignored, because it
            // may not be a folder.
            string? developer = await ProcessRunner.RunAsync("xcode-select", ["-p"], output: path, cancellationToken: cancellationToken) == 0
                ? DeveloperDirectory(path.Text)
                : null;
            // A folder that xcode-select names but that no longer exists, such as a deleted Xcode,
            // counts as missing.
            if (developer is null || !Directory.Exists(developer))
            {
                await _context.Shell.ShowMessageAsync(".NET for iOS",
                    "Building iOS apps needs Xcode, which isn't installed (or xcode-select doesn't point at it).\n\n" +
                    "Install Xcode from the Mac App Store, open it once to finish setting it up, then build again.",
                    "OK");
                output.WriteLine("Xcode wasn't found (xcode-select -p).");
                return false;
            }

            var version = new DotNetAndroidProvider.CapturePane();
            // The exit code is ignored. Unparseable output only leaves the version unknown.
            await ProcessRunner.RunAsync("xcodebuild", ["-version"], output: version, cancellationToken: cancellationToken);
            _xcodeVersion = XcodeVersion(version.Text);
            _developerFolder = developer;

            output.WriteLine($"Xcode {_xcodeVersion ?? "(version unknown)"} at {developer}.");
            // The cache is set only once Xcode was found, even if its version stayed unknown.
            return _xcodeChecked = true;
        }

        /// <summary>
        /// Assumes EnsureXcodeAsync has run first, because it reads the version that method stored.
        /// Only matching pairs are remembered, so a mismatch is shown again on each build until it
        /// is fixed.
        /// </summary>
        private async Task<bool> EnsureXcodeVersionAsync(string project, string framework, BuildContext buildContext,
            IOutputPane output, CancellationToken cancellationToken)
        {
            // An Xcode whose version is unknown can't be compared.
            if (_xcodeVersion is not { } installed || _xcodeVersionChecked.Contains((project, framework)))
                return true;

            // No runtime identifier is passed: the recommended Xcode version doesn't depend on
            // simulator or device.
            string[] properties =
            [
                $"-p:TargetFramework={framework}",
                ..DotNetAndroidProvider.MsBuildProperties([..Configuration(buildContext)])
            ];
            var written = await DotNetAndroidProvider.PropertiesAsync(project,
                ["RecommendedXcodeVersion", "ValidateXcodeVersion"], properties, cancellationToken);
            if (XcodeMismatch(installed, written.GetValueOrDefault("RecommendedXcodeVersion"),
                    written.GetValueOrDefault("ValidateXcodeVersion")) is not { } wanted)
            {
                // Cached per project and framework, because each can recommend a different Xcode.
                _xcodeVersionChecked.Add((project, framework));
                return true;
            }

            string message = XcodeMismatchMessage(Path.GetFileNameWithoutExtension(project), installed, wanted,
                _developerFolder, InstalledXcodes());
            // The dialog shows the full message with its line breaks. The build then fails with 1
            // through BuildForAsync.
            await _context.Shell.ShowMessageAsync(".NET for iOS", message, "OK");
            // The pane keeps the same sentences as one line each (it wraps its own).
            output.WriteLine(message.ReplaceLineEndings(" ").Replace("  ", " "));
            return false;
        }

        /// <summary>
        /// Caches only a found workload. Offering the install always returns false, because the
        /// install runs separately in the Terminal and the build can't wait for it.
        /// </summary>
        private async Task<bool> EnsureWorkloadAsync(IOutputPane output, CancellationToken cancellationToken)
        {
            if (_workloadChecked)
                return true;

            var installed = new DotNetAndroidProvider.CapturePane();
            await ProcessRunner.RunAsync("dotnet", ["workload", "list"], output: installed, cancellationToken: cancellationToken);
            // Platform is "ios", the workload's name in the listing.
            if (DotNetAndroidProvider.HasWorkload(installed.Text, Platform))
                return _workloadChecked = true;

            // Clicking Install opens a Terminal running `dotnet workload install ios` in the
            // current folder. Cancel just falls through to the message below.
            if (await _context.Shell.ShowMessageAsync(".NET for iOS",
                    "Building .NET for iOS apps needs the .NET SDK's ios workload, which isn't installed.\n\n" +
                    "Install it now (dotnet workload install ios, in the Terminal)? A .NET installed for all users asks for an administrator.",
                    "_Install", "Cancel") == "Install")
                _context.Shell.RunInTerminal("dotnet workload install ios", "dotnet", ["workload", "install", Platform], Environment.CurrentDirectory);

            output.WriteLine("The ios workload isn't installed: build again once `dotnet workload install ios` has finished.");
            return false;
        }
    }
}
