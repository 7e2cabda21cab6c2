using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace TordaTia.Sdk;

// A Release App Bundle has to be signed, with a keystore the developer keeps; its settings are per workspace, since each app has its own.
public static class AndroidKeystore
{
    /// <summary>
    /// These names key values already stored per workspace; renaming one loses them.
    /// </summary>
    public const string KeystoreSetting = "androidKeystore";
    public const string AliasSetting = "androidKeyAlias";

    // Carried to keytool in its environment, so the password never runs as an argument; signing reads the same place.
    private const string StoreVariable = "TORDATIA_STORE_PASSWORD";

    // Beside the workspace in one "keystores" folder, so more than one app's keys sit together and none is kept in the app's own folder.
    public static string DefaultPath(string workspaceRoot)
    {
        // The workspace's parent folder, so the keystore is beside it rather than inside it; with no workspace, the home folder stands in.
        var root = (workspaceRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // A workspace at "/home/u/apps/Notes" gives "/home/u/apps/keystores/Notes.jks"; a root
        // with no parent puts the folder inside the root.
        return Path.Combine(Path.GetDirectoryName(root) ?? root, "keystores", Path.GetFileName(root) + ".jks");
    }

    // Makes the keystore through keytool's -genkeypair; null when it wasn't made.
    public static async Task<string?> CreateAsync(IPluginContext context, string? keytool, IOutputPane output, Window? owner = null)
    {
        // The keystore always starts at the default path, even when a keystore setting exists; the
        // alias keeps the stored one.
        var form = new AndroidSigningForm(context.Shell, creating: true) { Keystore = DefaultPath(context.Workspace.RootPath), Alias = context.Settings.GetWorkspaceValue(AliasSetting) ?? "upload" };
        if (!await form.ShowAsync(owner))
        {
            return null;
        }

        if (keytool is null)
        {
            await context.Shell.ShowMessageAsync("Create Android Keystore", "keytool wasn't found. Install a JDK, or set JAVA_HOME.", "OK");
            return null;
        }

        // An existing file is never overwritten, since it may hold a key an app on Google Play is
        // already signed with.
        if (File.Exists(form.Keystore))
        {
            await context.Shell.ShowMessageAsync("Create Android Keystore", form.Keystore + " exists already, and wasn't changed. Choose another file.", "OK");
            return null;
        }

        // The keystore's folder may not exist yet - and keytool won't make it.
        Directory.CreateDirectory(Path.GetDirectoryName(form.Keystore)!);
        output.Activate();
        output.WriteLine($"Making the keystore {form.Keystore} (key {form.Alias})");
        // Validity is in days, truncated: 25 years gives 9131. A comma in the owner is escaped,
        // since it would otherwise split the distinguished name: "A, B" gives "CN=A\, B".
        var exit = await ProcessRunner.RunAsync(keytool, new[]
        {
            "-genkeypair",
            "-keystore", form.Keystore,
            "-storetype", "PKCS12",
            "-alias", form.Alias,
            "-keyalg", "RSA",
            "-keysize", "2048",
            "-validity", ((int)(form.Years * 365.25)).ToString(CultureInfo.InvariantCulture),
            "-dname", "CN=" + form.Owner.Replace(",", "\\,"),
            "-storepass:env", StoreVariable,
        }, Path.GetDirectoryName(form.Keystore), new Dictionary<string, string> { [StoreVariable] = form.StorePassword }, output);
        // A failed run leaves the settings untouched, so they never point at a keystore that
        // wasn't made.
        if (exit != 0)
        {
            context.Shell.SetStatus("The keystore wasn't made; see Output");
            return null;
        }

        Remember(context.Settings, form);
        await context.Shell.ShowMessageAsync("Create Android Keystore", "Made " + form.Keystore + ".\n\nKeep it, and its password, safe and backed up: an app on Google Play can only be updated with the key it was first signed with (or its upload key reset through Google).", "OK");
        return form.Keystore;
    }

    // The setup form over a workspace's settings; createKeystore, when given, is how the form makes a new keystore.
    public static AndroidSigningForm SigningForm(IPluginContext context, Func<Window, Task<string?>>? createKeystore = null) => new(context.Shell, creating: false)
    {
        Keystore = context.Settings.GetWorkspaceValue(KeystoreSetting) ?? "",
        Alias = context.Settings.GetWorkspaceValue(AliasSetting) ?? "upload",
        CreateKeystore = createKeystore,
    };

    /// <summary>
    /// Both values are overwritten; the password is never stored.
    /// </summary>
    public static void Remember(IPluginSettings settings, AndroidSigningForm form)
    {
        settings.SetWorkspaceValue(KeystoreSetting, form.Keystore);
        settings.SetWorkspaceValue(AliasSetting, form.Alias);
    }
}
