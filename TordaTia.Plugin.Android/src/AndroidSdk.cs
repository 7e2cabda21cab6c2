using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TordaTia.Plugin.Android;

// Locates the Android SDK and its tools.
//
// This asks the same places an Android developer's shell would — the configured
// `sdkPath`, then $ANDROID_HOME / $ANDROID_SDK_ROOT, then the folders Android Studio
// installs to on its own.
internal sealed class AndroidSdk(TordaTia.Sdk.IPluginSettings settings)
{
    /// <summary>
    /// Appended to tool file names, so "adb" becomes "adb.exe" on Windows and stays "adb"
    /// elsewhere.
    /// </summary>
    private static readonly string Exe = OperatingSystem.IsWindows() ? ".exe" : "";

    // Command-line-tools launch scripts are batch files on Windows.
    private static readonly string Script = OperatingSystem.IsWindows() ? ".bat" : "";

    /// <summary>
    /// Recomputed on every read, so each access checks the disk again and picks up a changed
    /// `sdkPath` setting.
    /// </summary>
    public IReadOnlyList<string> Roots => FindRoots(
        settings.GetString("sdkPath"), Environment.GetEnvironmentVariable);

    /// <summary>
    /// Null when none of the candidate folders exists.
    /// </summary>
    public string? Root => Roots.FirstOrDefault();

    // Every existing SDK location, configured one first, without repeats.
    internal static IReadOnlyList<string> FindRoots(
        string? configured, Func<string, string?> environment, Func<string, bool>? exists = null)
    {
        // Injectable so the search order can be exercised without real folders.
        exists ??= Directory.Exists;

        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string?[] candidates =
        {
            configured,
            environment("ANDROID_HOME"),
            environment("ANDROID_SDK_ROOT"),
            OperatingSystem.IsWindows()
                ? Path.Combine(localData, "Android", "Sdk")        // the usual Android Studio install
                : null,
            OperatingSystem.IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                               "Android", "android-sdk")           //   ...or the old location in Program Files
                : null,
            OperatingSystem.IsMacOS() ? Path.Combine(home, "Library", "Android", "sdk") : null,
            OperatingSystem.IsLinux() ? Path.Combine(home, "Android", "Sdk") : null,
        };

        List<string> found = new();
        foreach (string? root in candidates)
        {
            // Skips the null slots for other operating systems, unset or blank variables, and
            // folders that are not there.
            if (string.IsNullOrWhiteSpace(root) || !exists(root))
                continue;

            // Normalised, so the same folder given twice — once as the environment variable, once as
            // the default — is one item.
            string normalised = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Case-insensitive on every OS, so "C:\Android\Sdk\" and "c:\android\sdk" count as one
            // root, and so do two Linux folders differing only in case.
            if (!found.Contains(normalised, StringComparer.OrdinalIgnoreCase))
                found.Add(normalised);
        }
        // Candidate order is kept, and the list is empty rather than null when nothing exists.
        return found;
    }

    public string? Adb => FirstTool("platform-tools", "adb" + Exe);

    public string? Emulator => FirstTool("emulator", "emulator" + Exe);

    // The newest version of a command-line tool (sdkmanager, avdmanager), wherever it is.
    public string? CommandLineTool(string name) => Roots
        .SelectMany(root => new[] { Path.Combine(root, "cmdline-tools", "latest", "bin") }
            .Concat(Directory.Exists(Path.Combine(root, "cmdline-tools"))
                ? Directory.GetDirectories(Path.Combine(root, "cmdline-tools"))
                      .OrderByDescending(VersionOf).Select(d => Path.Combine(d, "bin"))
                : Array.Empty<string>())
            .Append(Path.Combine(root, "tools", "bin")))          // the legacy `tools/bin`
        .Select(dir => Path.Combine(dir, name + Script))
        .FirstOrDefault(File.Exists);

    // aapt2 from the newest build-tools of the first root that has one.
    public string? Aapt2 => Roots
        .Select(root => Path.Combine(root, "build-tools"))
        .Where(Directory.Exists)
        .Select(folder => Directory.GetDirectories(folder)
            .OrderByDescending(VersionOf)
            .Select(d => Path.Combine(d, "aapt2" + Exe))
            .FirstOrDefault(File.Exists))
        .FirstOrDefault(path => path != null);

    // The SDK root that has a system image for an AVD, falling back to any root with an emulator.
    public string? RootFor(string? systemImage)
    {
        // A null or empty image skips straight to the emulator fallback; the image is taken as a
        // path below the root.
        string? root = systemImage is { Length: > 0 } image
            ? Roots.FirstOrDefault(r => Directory.Exists(Path.Combine(r, image)))
            : null;
        // Null when no root has an emulator binary either.
        return root ?? Roots.FirstOrDefault(r => File.Exists(Path.Combine(r, "emulator", "emulator" + Exe)));
    }

    // Every system image a root holds, as `system-images;android-36;google_apis;arm64-v8a` sdkmanager names.
    public IReadOnlyList<string> SystemImages()
    {
        List<string> images = new();
        foreach (string root in Roots)
        {
            string images2 = Path.Combine(root, "system-images");
            if (!Directory.Exists(images2)) continue;
            // Exactly three levels below `system-images`; anything shallower or deeper is not
            // listed.
            foreach (string api in Directory.EnumerateDirectories(images2))
                foreach (string vendor in Directory.EnumerateDirectories(api))
                    foreach (string abi in Directory.EnumerateDirectories(vendor))
                    {
                        // For example, root/system-images/android-36/google_apis/arm64-v8a gives
                        // "system-images;android-36;google_apis;arm64-v8a".
                        string[] parts = Path.GetRelativePath(root, abi).Split(Path.DirectorySeparatorChar);
                        string id = string.Join(';', parts);
                        // The same image in two roots is listed once, under the first root's
                        // order.
                        if (!images.Contains(id)) images.Add(id);
                    }
        }
        return images;
    }

    // The emulator ABI that matches the host.
    public static string HostAbi =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64-v8a" : "x86_64";

    // JAVA_HOME for the command-line tools — the configured java, then $JAVA_HOME,
    // then Android Studio's bundled runtime, then whatever `java` is on the PATH.
    public string? JavaHome()
    {
        string java = "java" + Exe;

        string? configured = settings.GetString("javaPath");
        // The setting names the java executable itself, so two parent steps turn /opt/jdk/bin/java
        // into /opt/jdk.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return Path.GetDirectoryName(Path.GetDirectoryName(configured));

        string? env = Environment.GetEnvironmentVariable("JAVA_HOME");
        // $JAVA_HOME is used only if bin/java really exists under it.
        if (!string.IsNullOrWhiteSpace(env) && File.Exists(Path.Combine(env, "bin", java)))
            return env;

        string? studio = (OperatingSystem.IsWindows()
            ? new[] { Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Android", "Android Studio", "jbr") }
            : OperatingSystem.IsMacOS()
                ? new[] { "/Applications/Android Studio.app/Contents/jbr/Contents/Home" }
                : new[]
                {
                    "/opt/android-studio/jbr",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "android-studio", "jbr"),
                }).FirstOrDefault(home => File.Exists(Path.Combine(home, "bin", java)));
        if (studio != null) return studio;

        // Whatever `java` is on the PATH.
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            if (File.Exists(Path.Combine(dir.Trim('"'), java)))
                return Path.GetDirectoryName(dir.Trim('"').TrimEnd(Path.DirectorySeparatorChar));

        // With no Java found, ToolEnvironment leaves JAVA_HOME out and the tool inherits whatever
        // the process has.
        return null;
    }

    // The environment the command-line tools need: where the SDK is, and where Java is.
    public Dictionary<string, string> ToolEnvironment(string? root)
    {
        Dictionary<string, string> env = new();
        // A null root adds nothing, so inherited ANDROID_HOME and ANDROID_SDK_ROOT pass through
        // unchanged.
        if (root != null)
        {
            env["ANDROID_HOME"] = root;            // what the tools themselves read
            env["ANDROID_SDK_ROOT"] = root;        // the older name, still honoured
        }
        // Java is looked up again on every call.
        if (JavaHome() is { } java) env["JAVA_HOME"] = java;
        return env;
    }

    private string? FirstTool(string folder, string file) => Roots
        .Select(root => Path.Combine(root, folder, file))
        .FirstOrDefault(File.Exists);

    /// <summary>
    /// "34.0.0-rc1" sorts as 34.0.0. "latest", other names, and a bare "35" (one part does not
    /// parse) become 0.0 and sort last.
    /// </summary>
    private static Version VersionOf(string folder) =>
        Version.TryParse(Path.GetFileName(folder).Split('-')[0], out Version? v) ? v : new Version(0, 0);

    // Runs a tool and returns its exit code and combined output.
    //
    // Both streams are drained while waiting — waiting on the exit alone is the classic way to
    // turn a valid, output-heavy process into a hang — and the process and its children are killed
    // if the tool never finishes.
    public static async Task<(int Code, string Output)> CaptureAsync(
        string fileName, IEnumerable<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null, string? input = null,
        TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        ProcessStartInfo startInfo = new(fileName)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            RedirectStandardInput = input != null,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // Each argument goes over as a separate item, so spaces in paths need no quoting.
        foreach (string argument in arguments)
            startInfo.ArgumentList.Add(argument);
        // Only these keys are replaced; the rest of the environment is inherited from this
        // process.
        foreach ((string key, string value) in environment ?? new Dictionary<string, string>())
            startInfo.Environment[key] = value;

        using Process process = new() { StartInfo = startInfo, EnableRaisingEvents = true };
        // Exit is signalled as a task, because Process.WaitForExit() is synchronous and
        // exactly the kind of call that strands a server thread.
        TaskCompletionSource exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Attached before Start, so a tool that exits at once still completes the task.
        process.Exited += (_, _) => exited.TrySetResult();

        // A missing or non-executable file gives (-1, "") instead of an exception; other start
        // failures still throw.
        try { process.Start(); }
        catch (Win32Exception) { return (-1, ""); }

        // Closed after writing: a child that reads stdin to EOF would otherwise never see it
        // and wait forever.
        if (input != null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }

        StringBuilder stdout = new(), stderr = new();
        // Started before the wait, so both pipes drain while the tool runs.
        Task[] reading =
        {
            ReadAllAsync(process.StandardOutput, stdout),
            ReadAllAsync(process.StandardError, stderr),
        };
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Two minutes unless given; the linked source fires on either the caller's token or the
        // time limit.
        limit.CancelAfter(timeout ?? TimeSpan.FromMinutes(2));
        try
        {
            await exited.Task.WaitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            // The process may exit between the timeout and the kill; that exception is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // A caller's cancellation propagates; a timeout alone returns -1 with the output
            // captured so far.
            if (cancellationToken.IsCancellationRequested) throw;
            return (-1, Text());
        }

        // A pipe inherited by a forgotten grandchild stays open after the child itself has gone.
        // Waiting for EOF then is the same strand as waiting for the exit above; give it a few seconds.
        await Task.WhenAny(Task.WhenAll(reading), Task.Delay(TimeSpan.FromSeconds(3), CancellationToken.None));
        // Output may be incomplete if the three-second grace ran out first.
        return (process.ExitCode, Text());

        string Text()
        {
            // Readers may still be appending after a timeout or the grace period. All of stdout
            // comes before all of stderr, not interleaved.
            lock (stdout) lock (stderr) return stdout.ToString() + stderr.ToString();
        }
    }

    // Data arrives in whatever chunks the OS delivers, which is not where lines break — a reader
    // for lines would either split a line it has not finished or hold output until the process ends.
    // The text does not care about lines, so none is read.
    private static async Task ReadAllAsync(StreamReader reader, StringBuilder text)
    {
        char[] buffer = new char[4096];
        // Async because a synchronous read here is the same thread-pool strand WaitForExit is:
        // one held thread per tool call, for the length of the tool call.
        int read;
        // ReadAsync returns 0 only at end of stream, which ends the loop.
        while ((read = await reader.ReadAsync(buffer)) > 0)
            lock (text) text.Append(buffer, 0, read);
    }
}
