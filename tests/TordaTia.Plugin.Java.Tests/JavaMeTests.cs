/*
 * Exercises the Java ME side of the Java plug-in end to end. One test loads a MIDlet suite through
 * the javame project system, then builds it with the javame build provider into a jar and a
 * rewritten jad. The other launches a suite on the freej2me-plus device provider. Each test makes
 * its own inputs under the JavaTestContext folders: SeedToolkitAsync writes a toolkit install (an
 * ecj.jar launcher plus API jars compiled from tiny Java sources), and the emulator test compiles
 * a Main class that echoes its arguments. Tests skip through Assert.SkipUnless when the needed JDK
 * tools or Debian's ECJ are absent.
 */
using System.IO.Compression;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.Java.Tests;

public sealed class JavaMeTests : IDisposable
{
    /// <summary>Debian's ECJ (libecj-java); its jar has no Main-Class, so the toolkit's ecj.jar is a launcher naming it.</summary>
    const string DebianEcj = "/usr/share/java/eclipse-ecj.jar";

    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own plug-in activation
    /// and temporary folder, released by Dispose.
    /// </summary>
    readonly JavaTestContext _context = new();

    public void Dispose() => _context.Dispose();

    /// <summary>
    /// Writes under the given folder, creating parent directories first, and normalizes line
    /// endings to "\n" so files are byte-identical on every OS; the full path is returned for build
    /// contexts and asserts.
    /// </summary>
    string Write(string folder, string relative, string text)
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text.ReplaceLineEndings("\n"));
        return path;
    }

    /// <summary>
    /// Both files are checked because SeedToolkitAsync runs ECJ through "java -jar" with a launcher
    /// whose Class-Path points at Debian's jar.
    /// </summary>
    static void NeedsEcj() =>
        Assert.SkipUnless(File.Exists(DebianEcj) && File.Exists("/usr/bin/java"), "needs a JDK and libecj-java");

    /// <summary>
    /// The Java ME toolkit's install, made here as the download would leave it: ECJ, and CLDC and MIDP API jars
    /// (stand-ins of the few classes a MIDlet compiles against, since the real ones aren't served offline).
    /// </summary>
    async Task SeedToolkitAsync()
    {
        // Lives under the context's DataDirectory, so Dispose removes it with the temporary root.
        var install = Path.Combine(_context.DataDirectory, "javame", "toolkit-ecj3.38.0-microemu2.0.4");
        Directory.CreateDirectory(install);
        var ecj = Path.Combine(install, "ecj.jar");
        // The launcher jar holds only a manifest: Main-Class names ECJ's batch compiler and
        // Class-Path points at DebianEcj, so "java -jar ecj.jar" runs the system ECJ; lines end in
        // CRLF and a blank line closes the main section.
        using (var launcher = ZipFile.Open(ecj, ZipArchiveMode.Create))
        using (var manifest = new StreamWriter(launcher.CreateEntry("META-INF/MANIFEST.MF").Open()))
            manifest.Write("Manifest-Version: 1.0\r\nMain-Class: org.eclipse.jdt.internal.compiler.batch.Main\r\nClass-Path: " + DebianEcj + "\r\n\r\n");

        // Sources compile in a folder under Root, outside the install, so only compiled classes go
        // into the API jar.
        var api = Path.Combine(_context.Root, "api");
        // Each pair is a slash-separated class path and its body; the package comes from the
        // path's directory, e.g. "javax/microedition/midlet/MIDlet" is written to
        // src/javax/microedition/midlet/MIDlet.java with "package javax.microedition.midlet;".
        foreach (var (name, body) in new[]
        {
            ("java/lang/Object", "public class Object { public Object() { } }"),
            ("java/lang/String", "public final class String { }"),
            ("java/lang/Class", "public final class Class { }"),
            ("java/lang/StringBuffer", "public final class StringBuffer { }"),
            ("java/lang/Throwable", "public class Throwable { }"),
            ("javax/microedition/midlet/MIDlet", "public abstract class MIDlet { protected abstract void startApp(); "
                + "protected abstract void pauseApp(); protected abstract void destroyApp(boolean unconditional); public final void notifyDestroyed() { } }"),
        })
            Write(Path.Combine(api, "src"), name + ".java", $"package {Path.GetDirectoryName(name)!.Replace('/', '.')}; {body}");
        // Runs the launcher just written, in the api folder with relative src and classes paths,
        // so a zero exit also shows that the launcher resolves ECJ.
        Assert.Equal(0, await ProcessRunner.RunAsync("java", ["-jar", ecj, "-source", "1.3", "-target", "1.1", "-d", "classes", "src"], api));
        // CreateFromDirectory puts the classes at the jar root, giving entries such as
        // java/lang/Object.class.
        ZipFile.CreateFromDirectory(Path.Combine(api, "classes"), Path.Combine(install, "cldcapi11.jar"));
        // The other API jars are byte-for-byte copies of cldcapi11.jar, so every jar name in the
        // list exists in the install.
        foreach (var jar in new[] { "cldcapi10.jar", "midpapi20.jar", "microemu-jsr-75.jar", "microemu-jsr-120.jar", "microemu-jsr-135.jar", "microemu-nokiaui.jar" })
            File.Copy(Path.Combine(install, "cldcapi11.jar"), Path.Combine(install, jar));
    }

    [Fact]
    public async Task AMidletProjectOpensAndBuildsWithEcjIntoAJarAndItsJad()
    {
        NeedsEcj();
        await SeedToolkitAsync();
        // The long description should force a manifest continuation line; Ixsavia-Device-APIs
        // lists one API the asserts expect to be known (JSR-75) and one expected to draw a warning
        // (JSR-999).
        var jad = Write(_context.Work, "Hello.jad", """
            MIDlet-Name: Hello
            MIDlet-Vendor: Tests
            MIDlet-Version: 1.0.0
            MIDlet-1: Hello, , demo.Hello
            MIDlet-Description: A MIDlet whose description is long enough that the jar's manifest has to continue it on a second line
            MicroEdition-Configuration: CLDC-1.1
            MicroEdition-Profile: MIDP-2.0
            Ixsavia-Device-APIs: JSR-75, JSR-999
            """);
        Write(_context.Work, "src/demo/Hello.java", """
            package demo;

            import javax.microedition.midlet.MIDlet;

            public class Hello extends MIDlet {
                protected void startApp() { }
                protected void pauseApp() { }
                protected void destroyApp(boolean unconditional) { notifyDestroyed(); }
            }
            """);

        // The asserts expect the root name from MIDlet-Name, the detail joining configuration and
        // profile, and child nodes "MIDlets" and "Device APIs" filled from the jad's attributes.
        var tree = await _context.Get<IProjectSystem>("javame").LoadAsync(_context.Work, default);
        Assert.Equal(("Hello", "MIDlet suite · CLDC-1.1 / MIDP-2.0"), (tree.Name, tree.Detail));
        Assert.Equal(["Hello"], tree.Children.Single(c => c.Name == "MIDlets").Children.Select(c => c.Name));
        Assert.Contains(tree.Children.Single(c => c.Name == "Device APIs").Children, c => c.Name == "JSR-75");

        var javame = _context.Get<IBuildProvider>("javame");
        var build = new BuildContext(_context.Work, jad);
        // An exact affinity is asserted, so changing how the provider scores a jad path breaks
        // this check.
        Assert.Equal(160, javame.GetAffinity(build));
        var pane = new RecordingPane();
        Assert.Equal(0, await javame.BuildAsync(build, pane, default));
        // The unknown API is only reported in the pane; BuildAsync still returned 0.
        Assert.Contains("JSR-999, which isn't an API TordaTia Studio knows", pane.Text);

        var jar = Path.Combine(_context.Work, "dist", "Hello.jar");
        using (var archive = ZipFile.OpenRead(jar))
        {
            // Exactly these two entries, in this order, so Entries[0] below is the manifest.
            Assert.Equal(["META-INF/MANIFEST.MF", "demo/Hello.class"], archive.Entries.Select(e => e.FullName));
            using var manifest = new StreamReader(archive.Entries[0].Open());
            var text = manifest.ReadToEnd();
            // The MIDlet-1 attribute must reach the manifest unchanged and CRLF-terminated.
            Assert.Contains("MIDlet-1: Hello, , demo.Hello\r\n", text);
            Assert.DoesNotContain("Ixsavia-", text);
            // Every physical manifest line must be at most 72 characters, as the jar manifest
            // format requires, so the long description has to be split onto continuation lines.
            Assert.All(text.Split("\r\n"), line => Assert.True(line.Length <= 72));
        }
        // The build writes a jad to dist; MIDlet-Jar-Size must equal the jar's byte length written
        // as a decimal string.
        var built = MidletSuite.Load(Path.Combine(_context.Work, "dist", "Hello.jad"));
        Assert.Equal((jar, "Hello", new FileInfo(jar).Length.ToString()), (built.JarPath, built.Name, built.Attributes["MIDlet-Jar-Size"]));
        Assert.StartsWith("A MIDlet whose description is long enough", built.Attributes["MIDlet-Description"]);
        // The build also leaves a .classpath file in the project folder.
        Assert.True(File.Exists(Path.Combine(_context.Work, ".classpath")));
    }

    [Fact]
    public async Task ASuiteRunsOnAnEmulatorDeviceWithItsJadBesideItsJar()
    {
        // Only javac is needed here; the emulator jar is compiled from plain Java.
        Assert.SkipUnless(File.Exists("/usr/bin/javac"), "needs a JDK");
        // FreeJ2ME-Plus's jar as its download would leave it: here a stand-in that prints what it's given.
        var emulator = Path.Combine(_context.Root, "emulator");
        // Main prints "emulating " followed by all its arguments joined with spaces, so the pane
        // shows the exact argument list the provider passed.
        Write(emulator, "Main.java", "public class Main { public static void main(String[] args) { System.out.println(\"emulating \" + String.join(\" \", args)); } }");
        Assert.Equal(0, await ProcessRunner.RunAsync("javac", ["-d", "classes", "Main.java"], emulator));
        // Written into classes before zipping, so the jar's manifest names Main and the jar runs
        // with "java -jar".
        Write(emulator, "classes/META-INF/MANIFEST.MF", "Manifest-Version: 1.0\nMain-Class: Main\n");
        // Placed under DataDirectory/javame, where the test expects the device provider to find
        // freej2me.jar.
        var install = Path.Combine(_context.DataDirectory, "javame", "freej2me-plus-1.52");
        Directory.CreateDirectory(install);
        ZipFile.CreateFromDirectory(Path.Combine(emulator, "classes"), Path.Combine(install, "freej2me.jar"));

        var dist = Path.Combine(_context.Work, "dist");
        Directory.CreateDirectory(dist);
        // Game.jar needs only a manifest, since Main never loads the suite's classes.
        using (var suite = ZipFile.Open(Path.Combine(dist, "Game.jar"), ZipArchiveMode.Create))
        using (var manifest = new StreamWriter(suite.CreateEntry("META-INF/MANIFEST.MF").Open()))
            manifest.Write("Manifest-Version: 1.0\r\nMIDlet-Name: Game\r\nMIDlet-1: Game, , demo.Game\r\n\r\n");
        // The jad sits in Work and names its jar relative to itself as dist/Game.jar.
        var jad = Write(_context.Work, "Game.jad", "MIDlet-Name: Game\nMIDlet-Jar-URL: dist/Game.jar\n");

        var freeJ2me = _context.Get<IDeviceProvider>("freej2me-plus");
        // The first device the provider reports; the test expects its id and the javame platform.
        var device = (await freeJ2me.FindDevicesAsync(default))[0];
        Assert.Equal(("freej2me.240x320", "javame"), (device.Id, device.Platform));
        var pane = new RecordingPane();
        var run = await freeJ2me.RunAsync(device, new DeviceRunRequest(jad) { Output = pane }, default);
        // WaitAsync throws a TimeoutException after 30 seconds, so a process that never exits
        // fails the test instead of hanging it.
        await run.Completion.WaitAsync(TimeSpan.FromSeconds(30));
        // The first argument must be the jar's absolute file URI, as Uri.AbsoluteUri gives it,
        // followed by the fixed values the provider appends.
        Assert.Contains($"emulating {new Uri(Path.Combine(dist, "Game.jar")).AbsoluteUri} 0 240 320 2", pane.Text);
        Assert.Null(run.DebugPort);
        // The run leaves a Game.jad in dist beside the jar, and that jad's jar path resolves to
        // the jar there.
        Assert.Equal(Path.Combine(dist, "Game.jar"), MidletSuite.Load(Path.Combine(dist, "Game.jad")).JarPath);
    }
}
