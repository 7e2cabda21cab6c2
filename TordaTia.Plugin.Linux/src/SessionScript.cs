namespace TordaTia.Plugin.Linux;

/// <summary>
/// The script that runs inside the phone's desktop session. A program started over ssh
/// inherits none of it, and a program without a display started from a program that has
/// one never finds it either, so the one occupant is asked where theirs is.
/// </summary>
internal static class SessionScript
{
    public const string FileName = "session-run.sh";

    /// <summary>
    /// pgrep picks the newest phosh owned by this user, and environ is NUL-separated. Without
    /// phosh, the program runs with ssh's environment.
    /// </summary>
    public const string Text = """
        #!/bin/sh
        # TordaTia Studio: runs a program in the phone's Phosh session.
        pid=$(pgrep -u "$(id -u)" -nx phosh)
        if [ -n "$pid" ]; then
          for name in WAYLAND_DISPLAY DISPLAY XDG_RUNTIME_DIR DBUS_SESSION_BUS_ADDRESS XDG_SESSION_TYPE XDG_CURRENT_DESKTOP; do
            value=$(tr '\0' '\n' < "/proc/$pid/environ" | sed -n "s/^$name=//p")
            [ -n "$value" ] && export "$name=$value"
          done
        fi
        exec "$@"

        """;
}
