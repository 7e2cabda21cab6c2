using System.Diagnostics;
using System.Text;

namespace TordaTia.Plugin.Linux;

/// <summary>
/// cloud-init's NoCloud seed: a small ISO labelled cidata with meta-data and user-data. The user data makes the
/// phone's one user, `user`, whose password is the Phosh lock screen's PIN (1234), with passwordless sudo, the
/// IDE's key and the device's own host key; the base image's also installs Phosh and starts it at boot.
/// </summary>
internal static class CloudInit
{
    /// <summary>The lock screen's PIN, which the unlock command and the ready message rely on.</summary>
    public const string Pin = "1234";

    /// <summary>Writes the seed with genisoimage (Debian's genisoimage package).</summary>
    public static void WriteSeed(string iso, string metaData, string userData)
    {
        var folder = Directory.CreateTempSubdirectory("cidata").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "meta-data"), metaData);
            File.WriteAllText(Path.Combine(folder, "user-data"), userData);
            var start = new ProcessStartInfo("genisoimage")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var argument in new[] { "-quiet", "-output", iso, "-volid", "cidata", "-joliet", "-rock",
                         Path.Combine(folder, "meta-data"), Path.Combine(folder, "user-data") })
                start.ArgumentList.Add(argument);
            Process process;
            try { process = Process.Start(start)!; }
            catch (System.ComponentModel.Win32Exception)
            {
                throw new InvalidOperationException("genisoimage, which writes the device's setup disk, wasn't found. Install it (Debian: genisoimage).");
            }
            using (process)
            {
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("genisoimage couldn't write the setup disk: " + errors.Result.Trim());
            }
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    public static string MetaData(string instanceId, string hostName) =>
        $"instance-id: {instanceId}\nlocal-hostname: {hostName}\n";

    /// <summary>
    /// A device's own setup, over the base image: its keys, and its screen's size for Phosh's compositor.
    /// </summary>
    public static string DeviceUserData(string userPublicKey, string hostPrivateKey, string hostPublicKey, int width, int height) =>
        Common(userPublicKey, hostPrivateKey, hostPublicKey) + $"""
        write_files:
          - path: /etc/phosh/phoc.ini
            content: |
              [output:Virtual-1]
              mode = {width}x{height}
        runcmd:
          - systemctl restart phosh
        """;

    /// <summary>
    /// The base image's setup, once: Phosh from Debian, started at boot in the user's session.
    /// </summary>
    public static string BaseUserData(string userPublicKey, string hostPrivateKey, string hostPublicKey) =>
        Common(userPublicKey, hostPrivateKey, hostPublicKey) + """
        package_update: true
        packages:
          - phosh-core
          - iproute2
        runcmd:
          - systemctl enable phosh
          - systemctl set-default graphical.target
        """;

    private static string Common(string userPublicKey, string hostPrivateKey, string hostPublicKey)
    {
        var text = new StringBuilder();
        text.Append($"""
            #cloud-config
            users:
              - name: user
                gecos: Phone user
                shell: /bin/bash
                groups: [sudo, video, audio, input, render]
                sudo: ALL=(ALL) NOPASSWD:ALL
                lock_passwd: false
                plain_text_passwd: '{Pin}'
                ssh_authorized_keys:
                  - {userPublicKey}
            ssh_pwauth: false
            ssh_deletekeys: true
            ssh_keys:
              ed25519_private: |

            """);
        foreach (var line in hostPrivateKey.Trim().Split('\n'))
            text.Append("    ").Append(line.TrimEnd('\r')).Append('\n');
        text.Append($"  ed25519_public: {hostPublicKey}\n");
        return text.ToString();
    }
}
