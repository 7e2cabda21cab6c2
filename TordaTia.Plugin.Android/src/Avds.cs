using System.Globalization;
using System.Linq;

namespace TordaTia.Plugin.Android;

/// <summary>
/// Reading the emulator's AVD list from the files the emulator itself uses: a small
/// folder per AVD under the AVD home, each with a config.ini that holds its name, ABI,
/// system image, target and screen size.
/// </summary>
internal static class Avds
{
  /// <summary>
  /// The folder AVDs live in: ANDROID_AVD_HOME, then ANDROID_USER_HOME with 'avd'
  /// beneath it, then ANDROID_SDK_HOME with '.android/avd' beneath it, then
  /// '.android/avd' under the user's profile.
  /// </summary>
  public static string Home(System.Func<string, string> environment)
  {
    var set = environment("ANDROID_AVD_HOME");
    // An empty variable counts as unset, so the search moves on to the next one.
    if (set != null && set.Length > 0)
      return set;

    var android = environment("ANDROID_USER_HOME");
    if (android != null && android.Length > 0)
      return System.IO.Path.Combine(android, "avd");

    var sdk = environment("ANDROID_SDK_HOME");
    if (sdk != null && sdk.Length > 0)
      return System.IO.Path.Combine(sdk, ".android", "avd");

    return System.IO.Path.Combine(
      System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
      ".android",
      "avd"
    );
  }

  public static System.Collections.Generic.IReadOnlyList<Avd> Find(string home)
  {
    // A missing AVD home means no AVDs, not an error.
    if (!System.IO.Directory.Exists(home))
      return System.Array.Empty<Avd>();

    // Each AVD is two things: a folder of images, and a .ini in the home folder
    // pointing at it. Only a .ini whose folder holds a config.ini counts.
    var list = new System.Collections.Generic.List<Avd>();
    // Sorting ignoring case gives the same order on every file system.
    foreach (
      var file in System.IO.Directory.EnumerateFiles(home, "*.ini").OrderBy(
        x => x,
        System.StringComparer.OrdinalIgnoreCase
      )
    )
    {
      var name = System.IO.Path.GetFileNameWithoutExtension(file);
      var folder = Folder(home, name);
      if (folder == null)
        continue;

      list.Add(
        Parse(
          name,
          ReadIni(System.IO.Path.Combine(folder, "config.ini")),
          ReadIni(file).GetValueOrDefault("target")
        )
      );
    }
    return list;
  }

  /// <summary>
  /// The AVD's folder, as its .ini names it. The .ini's own "path" wins when that
  /// folder exists; otherwise the folder is '&lt;name&gt;.avd' in the home folder.
  /// Null when the folder has no config.ini.
  /// </summary>
  public static string? Folder(string home, string name)
  {
    var ini = System.IO.Path.Combine(home, name + ".ini");
    // A recorded path that no longer exists falls back to the folder beside the .ini rather than
    // dropping the AVD.
    var recorded = System.IO.File.Exists(ini) ? ReadIni(ini).GetValueOrDefault("path") : null;
    var folder =
      recorded != null && System.IO.Directory.Exists(recorded)
        ? recorded
        : System.IO.Path.Combine(home, name + ".avd");

    return System.IO.File.Exists(System.IO.Path.Combine(folder, "config.ini")) ? folder : null;
  }

  /// <summary>
  /// An AVD as its config.ini describes it; the target from its .ini in the home
  /// folder wins over the one in config.ini.
  /// </summary>
  internal static Avd Parse(
    string name,
    System.Collections.Generic.IReadOnlyDictionary<string, string> config,
    string? target
  )
  {
    // A size that is missing or not a number reads as unknown.
    var width = int.TryParse(config.GetValueOrDefault("hw.lcd.width"), out var w) ? w : (int?)null;
    var height =
      int.TryParse(config.GetValueOrDefault("hw.lcd.height"), out var h) ? h : (int?)null;

    var display = config.GetValueOrDefault("avd.ini.displayname");

    // Without a display name the AVD's name stands in, with underscores as spaces: "Pixel_7" shows
    // as "Pixel 7". A trailing slash or backslash on the image folder is dropped.
    return new Avd(
      Name: name,
      DisplayName: display is { Length: > 0 } ? display : name.Replace('_', ' '),
      Abi: config.GetValueOrDefault("abi.type"),
      SystemImage: config.GetValueOrDefault("image.sysdir.1")?.TrimEnd('\\', '/'),
      Target: target ?? config.GetValueOrDefault("target"),
      Width: width,
      Height: height,
      string.Equals(
        config.GetValueOrDefault("hw.screen"),
        "no-touch",
        System.StringComparison.OrdinalIgnoreCase
      )
    );
  }

  /// <summary>
  /// Turns an AVD into a device driven by keys and a d-pad rather than touch, with the
  /// given screen and no skin, by rewriting its config.ini.
  /// </summary>
  public static void MakeKeypad(string folder, KeypadScreen screen)
  {
    var path = System.IO.Path.Combine(folder, "config.ini");
    // The whole file is read and written back, so every line ends with the platform's newline
    // afterwards.
    var rewritten = WithValues(System.IO.File.ReadAllLines(path), KeypadValues(screen));
    System.IO.File.WriteAllLines(path, rewritten);
  }

  /// <summary>
  /// Orientation follows the shape: 1920 by 1080 gives landscape and the skin name "1920x1080". A
  /// square screen counts as portrait.
  /// </summary>
  internal static System.Collections.Generic.IReadOnlyList<(
    string Key,
    string Value
  )> KeypadValues(KeypadScreen screen) =>
    new (string, string)[]
    {
      ("hw.screen", "no-touch"),
      ("hw.dPad", "yes"),
      ("hw.keyboard", "yes"),
      ("hw.mainKeys", "yes"),
      ("hw.trackBall", "no"),
      ("hw.lcd.width", Invariant(screen.Width)),
      ("hw.lcd.height", Invariant(screen.Height)),
      ("hw.lcd.density", Invariant(screen.Density)),
      (
        "hw.initialOrientation",
        screen.Width > screen.Height ? "landscape" : "portrait"
      ),
      // No skin at all, so the window is the configured shape and nothing else.
      ("skin.name", Invariant(screen.Width) + "x" + Invariant(screen.Height)),
      ("skin.path", "_no_skin"),
      ("showDeviceFrame", "no"),
    };

  /// <summary>
  /// The invariant culture keeps the number as plain digits, with no group separators, on any
  /// machine.
  /// </summary>
  private static string Invariant(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

  /// <summary>
  /// Every line whose key has a new value is rewritten in place, so the file keeps its
  /// order and every other line comes back untouched.
  /// </summary>
  internal static System.Collections.Generic.List<string> WithValues(
    System.Collections.Generic.IEnumerable<string> lines,
    System.Collections.Generic.IReadOnlyList<(string Key, string Value)> values
  )
  {
    // Keys match ignoring case, as ReadIni reads them. A key given twice in values makes
    // ToDictionary throw.
    var pending = values.ToDictionary(v => v.Key, v => v.Value, System.StringComparer.OrdinalIgnoreCase);

    var rewritten = new System.Collections.Generic.List<string>();
    foreach (var line in lines)
    {
      var equals = line.IndexOf('=');
      // A line with no '=', or one starting with '=', has no key and is copied unchanged.
      var key = equals > 0 ? line.Substring(0, equals).Trim() : null;
      // Remove, not a lookup, so only the first line for a key is rewritten; a later duplicate
      // keeps its old value, and whatever stays in pending is what the file lacked. The rewritten
      // line keeps the file's spelling of the key.
      if (key != null && pending.Remove(key, out var value))
        rewritten.Add(key + "=" + value);
      else
        rewritten.Add(line);
    }

    // Keys the file had no line for are added at the end.
    rewritten.AddRange(values.Where(v => pending.ContainsKey(v.Key)).Select(v => v.Key + "=" + v.Value));

    return rewritten;
  }

  /// <summary>
  /// An .ini file read into its key-value pairs - trimmed, lines without a key skipped,
  /// later duplicates winning.
  /// </summary>
  internal static System.Collections.Generic.Dictionary<string, string> ReadIni(string path)
  {
    var config = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    foreach (var line in System.IO.File.ReadLines(path))
    {
      var equals = line.IndexOf('=');
      // Only the first '=' splits, so a value may itself hold '='. A line starting with '=' would
      // give an empty key and is skipped.
      if (equals > 0)
        config[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
    }
    return config;
  }
}
