namespace TordaTia.Plugin.Linux;

/// <summary>
/// A device's keys, kept in its folder: the key the IDE logs in with as `user`, and the device's own ssh host
/// key, made here and handed to it by cloud-init, so the IDE trusts exactly that device (known_hosts).
/// </summary>
internal sealed class DeviceKeys
{
    private readonly string _folder, _alias;

    private DeviceKeys(string folder, string alias)
    {
        _folder = folder;
        _alias = alias;
    }

    private string UserKey => Path.Combine(_folder, "user_key");
    private string HostKey => Path.Combine(_folder, "host_key");
    private string KnownHosts => Path.Combine(_folder, "known_hosts");

    /// <summary>The keys of the device <paramref name="id"/> in <paramref name="folder"/>, made or not.</summary>
    public static DeviceKeys In(string folder, string id) => new(folder, "ixsavia-" + id);

    /// <summary>Makes a device's keys anew, and the known_hosts that trusts its host key.</summary>
    public static async Task<DeviceKeys> MakeAsync(string folder, string id, CancellationToken cancellationToken)
    {
        var keys = In(folder, id);
        await Linux.Ssh.MakeKeyAsync(keys.UserKey, "user@" + keys._alias, cancellationToken);
        await Linux.Ssh.MakeKeyAsync(keys.HostKey, "root@" + keys._alias, cancellationToken);
        await File.WriteAllTextAsync(keys.KnownHosts, Linux.Ssh.KnownHostsLine(keys._alias, keys.HostPublicKey), cancellationToken);
        return keys;
    }

    public bool Exist => File.Exists(UserKey) && File.Exists(HostKey + ".pub") && File.Exists(KnownHosts);

    public string UserPublicKey => File.ReadAllText(UserKey + ".pub").Trim();

    public string HostPrivateKey => File.ReadAllText(HostKey);

    public string HostPublicKey => File.ReadAllText(HostKey + ".pub").Trim();

    /// <summary>ssh to the device through its forwarded <paramref name="port"/>.</summary>
    public Ssh Ssh(int port) => new(UserKey, KnownHosts, _alias, port);
}
