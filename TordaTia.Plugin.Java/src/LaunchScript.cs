/*
 * Builds the text of a POSIX shell script that picks an installed OpenJDK at least as new as the
 * app needs, exports the run environment and execs the app's main class. The script exits with
 * code 3 if no suitable JDK is found.
 */
using System.Text;

namespace TordaTia.Plugin.Java;

/// <summary>The shell script a staged application runs on a device: it finds a Java Runtime
/// new enough, then runs the assembled application with it</summary>
internal static class LaunchScript
{
    public const string FileName = "run.sh";

    public static string Text(LinuxJavaProvider.StagedApp app, TordaTia.Sdk.RunSettings run, int? debugPort)
    {
        var sh = new StringBuilder();
        sh.Append("#!/bin/sh\n");
        sh.Append($"# TordaTia Studio: runs {app.MainClass} on this device.\n");
        sh.Append("cd \"$(dirname \"$0\")\"\n");
        sh.Append($"need={app.Java}\n");
        sh.Append("java=\n");
        sh.Append($"for v in {string.Join(' ', LinuxJavaProvider.DeviceJavas)}; do\n");
        sh.Append("  if [ \"$v\" -ge \"$need\" ]; then\n");
        sh.Append("    for j in /usr/lib/jvm/java-$v-openjdk-*/bin/java; do [ -x \"$j\" ] && java=$j && break 2; done\n");
        sh.Append("  fi\n");
        sh.Append("done\n");
        sh.Append($"if [ -z \"$java\" ]; then echo \"{app.MainClass} needs Java $need, which this device doesn't have.\" >&2; exit 3; fi\n");
        sh.Append("export _JAVA_AWT_WM_NONREPARENTING=1\n");

        foreach (var (name, value) in run.Environment)
            sh.Append($"export {name}={Quote(value)}\n");

        var parts = new List<string> { "exec \"$java\"" };
        // With suspend=y, the JVM waits for a debugger to attach before running main.
        if (debugPort is int port)
            parts.Add($"-agentlib:jdwp=transport=dt_socket,server=y,suspend=y,address=*:{port}");

        if (app.JavaFxModules.Count > 0)
        {
            // The staged tree's bundled runtime, unless the device ships its own modules.
            if (!app.DeviceJavaFx)
                sh.Append("case \"$(uname -m)\" in aarch64) fx=javafx/aarch64 ;; *) fx=javafx/x86_64 ;; esac\n");
            parts.Add(app.DeviceJavaFx ? "--module-path /usr/share/openjfx/lib" : "--module-path \"$fx\"");
            parts.Add("--add-modules " + string.Join(',', app.JavaFxModules));
        }

        parts.Add("-cp 'classes:lib/*'");
        parts.Add(app.MainClass);
        parts.AddRange(run.ArgumentList.Select(Quote));
        sh.Append(string.Join(' ', parts)).Append('\n');
        return sh.ToString();
    }

    /// <summary>
    /// Each embedded quote becomes '\'' (close the quote, add an escaped quote, reopen), so it's
    /// becomes 'it'\''s'.
    /// </summary>
    public static string Quote(string text) => "'" + text.Replace("'", "'\\''") + "'";
}
