using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using TordaTia.Core;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// Installs, updates and uninstalls the user's own (third-party) plugins, and reads the plugin gallery
/// from the feed the settings name (an https address or a local file; none is built in). A change is
/// applied at once when the running copy can be unloaded, else at the next start.
/// </summary>
internal sealed class PluginManager
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly SettingsStore _settings;
    private readonly Func<IReadOnlyList<LoadedPlugin>> _plugins;
    private readonly Func<string, string, string[], Task<string?>> _showMessage;
    private readonly Action<string> _setStatus;
    private readonly Func<string, Task<bool>> _applyNow;

    public PluginManager(SettingsStore settings, Func<IReadOnlyList<LoadedPlugin>> plugins,
        Func<string, string, string[], Task<string?>> showMessage, Action<string> setStatus,
        Func<string, Task<bool>> applyNow)
    {
        _settings = settings;
        _plugins = plugins;
        _showMessage = showMessage;
        _setStatus = setStatus;
        _applyNow = applyNow;
        Installer = new PluginIndex(settings.UserPluginsDirectory);
    }

    /// <summary>The user's plugins folder and the changes waiting in it.</summary>
    public PluginIndex Installer { get; }

    /// <summary>Raised when the gallery, the updates or a pending change changed.</summary>
    public event Action? Changed;

    /// <summary>The gallery feed the settings name; empty for none.</summary>
    public string Feed => _settings.Current.PluginGalleryFeed.Trim();

    public IReadOnlyList<PluginFeedEntry>? GalleryEntries { get; private set; }
    public string? GalleryError { get; private set; }
    public bool IsLoadingGallery { get; private set; }

    /// <summary>Newer versions the gallery offers of installed third-party plugins, by id.</summary>
    public IReadOnlyDictionary<string, PluginFeedEntry> Updates { get; private set; } = new Dictionary<string, PluginFeedEntry>();

    /// <summary>True once a change waits for a restart.</summary>
    public bool RestartNeeded { get; private set; }

    /// <summary>A plugin from the user's plugins folder, rather than one the product ships.</summary>
    public bool IsThirdParty(LoadedPlugin plugin)
    {
        var root = Path.GetFullPath(_settings.UserPluginsDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(plugin.Directory).StartsWith(root, OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The loaded plugin with this id, bundled or not.</summary>
    public LoadedPlugin? Installed(string id)
        => _plugins().FirstOrDefault(p => string.Equals(p.Manifest.Id, id, StringComparison.OrdinalIgnoreCase));

    public PendingChange? PendingFor(string id) => Installer.PendingFor(id);

    public void CancelPending(string id)
    {
        Installer.CancelPending(id);
        RestartNeeded = _plugins().Any(p => Installer.PendingFor(p.Manifest.Id) is not null);
        Changed?.Invoke();
    }

    /// <summary>Reads the gallery feed again, and which of the installed plugins it has updates for.</summary>
    public async Task RefreshGalleryAsync()
    {
        if (IsLoadingGallery) return;
        if (Feed.Length == 0)
        {
            GalleryEntries = null;
            GalleryError = "No gallery feed is set. Tools › Options › Plugins names one (an https address or a feed file).";
            Changed?.Invoke();
            return;
        }
        IsLoadingGallery = true;
        GalleryError = null;
        Changed?.Invoke();
        try
        {
            var entries = await PluginGallery.LoadAsync(Feed, Http, CancellationToken.None);
            GalleryEntries = entries;
            Updates = PluginGallery.FindUpdates(_plugins().Where(IsThirdParty).Select(p => p.Manifest), entries)
                .ToDictionary(u => u.Installed.Id, u => u.Latest, StringComparer.OrdinalIgnoreCase);
        }
        catch (InvalidDataException ex)
        {
            GalleryEntries = null;
            GalleryError = ex.Message;
        }
        finally
        {
            IsLoadingGallery = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Installs a plugin package from a file; true when it was installed or waits for a restart.</summary>
    public async Task<bool> InstallFromFileAsync(string path)
    {
        PluginManifest manifest;
        try
        {
            manifest = StageChecked(path);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            await _showMessage("Install Plugin", ex.Message, ["OK"]);
            return false;
        }
        await ApplyAsync(manifest.Id, $"{manifest.Name} {manifest.Version}");
        return true;
    }

    /// <summary>Downloads a gallery entry (checked against its SHA-256) and installs it.</summary>
    public async Task<bool> InstallFromGalleryAsync(PluginFeedEntry entry)
    {
        var file = Path.Combine(Path.GetTempPath(), $"tordatia-plugin-{Guid.NewGuid():N}.zip");
        try
        {
            _setStatus($"Downloading {entry.Name} {entry.Version}…");
            await PluginGallery.DownloadAsync(entry, Http, file, CancellationToken.None);
            return await InstallFromFileAsync(file);
        }
        catch (InvalidDataException ex)
        {
            _setStatus("Ready");
            await _showMessage("Install Plugin", ex.Message, ["OK"]);
            return false;
        }
        finally
        {
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Uninstalls a third-party plugin after asking.</summary>
    public async Task<bool> UninstallAsync(LoadedPlugin plugin)
    {
        if (!IsThirdParty(plugin)) return false;
        var name = plugin.Manifest.Name;
        if (await _showMessage("Uninstall Plugin", $"Uninstall {name}? Its files are deleted.", ["_Uninstall", "Cancel"]) != "Uninstall")
            return false;
        Installer.StageRemoval(plugin.Manifest.Id);
        await ApplyAsync(plugin.Manifest.Id, name);
        return true;
    }

    private PluginManifest StageChecked(string path)
    {
        var manifest = Installer.StagePackage(path);
        var refusal = PluginVersion.Incompatibility(manifest.MinSdkVersion, SdkInfo.Version)
            ?? (Installed(manifest.Id) is { } existing && !IsThirdParty(existing)
                ? $"{manifest.Name} is part of {Product.Current.Name}, so it can't be installed over."
                : null);
        if (refusal is not null)
        {
            Installer.CancelPending(manifest.Id);
            throw new InvalidDataException(refusal);
        }
        return manifest;
    }

    private async Task ApplyAsync(string id, string description)
    {
        var pending = Installer.PendingFor(id);
        var applied = await _applyNow(id) && Installer.PendingFor(id) is null;
        if (applied)
            _setStatus(pending?.Kind == PendingKind.Remove ? description + " was uninstalled" : description + " was installed");
        else
        {
            RestartNeeded = true;
            _setStatus(pending?.Kind == PendingKind.Remove
                ? $"{description} is removed when {Product.Current.Name} restarts"
                : $"{description} is installed when {Product.Current.Name} restarts");
        }
        Updates = Updates.Where(u => !string.Equals(u.Key, id, StringComparison.OrdinalIgnoreCase) || !applied)
            .ToDictionary(u => u.Key, u => u.Value, StringComparer.OrdinalIgnoreCase);
        Changed?.Invoke();
    }
}
