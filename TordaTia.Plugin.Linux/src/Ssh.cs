using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TordaTia.Plugin.Linux;

/// <summary>
/// The ssh tools. Each call is one command: ssh and scp only see the prepared system's
/// sshd, and every option names the key, the forwarded port, and the host key to trust,
/// so those never depend on someone's ~/.ssh.
/// </summary>
internal sealed class Ssh
{
    private readonly string key, hosts, hostAlias;
    private readonly int port;

    public Ssh(string privateKey, string knownHosts, string hostAlias, int port)
    {
        key = privateKey;
        hosts = knownHosts;
        this.hostAlias = hostAlias;
        this.port = port;
    }

    /// <summary>An OpenSSH program: next to the system on Windows, on the PATH elsewhere.</summary>
    public static string Tool(string name)
    {
        var file = OperatingSystem.IsWindows() ? name + ".exe" : name;
        if (OperatingSystem.IsWindows())
        {
            var installed = Path.Combine(Environment.SystemDirectory, "OpenSSH", file);
            if (File.Exists(installed)) return installed;
        }
        return file;
    }

    /// <summary>A fresh key with no passphrase, where ssh-keygen runs with no input then.</summary>
    public static async Task MakeKeyAsync(string path, string comment, CancellationToken cancellationToken)
    {
        // ssh-keygen asks before overwriting an existing key, and with standard input closed it
        // can't get an answer. Deleting a missing file is no error.
        File.Delete(path);
        File.Delete(path + ".pub");
        var (exit, output) = await CaptureAsync(Tool("ssh-keygen"),
            ["-q", "-t", "ed25519", "-N", "", "-C", comment, "-f", path], cancellationToken);
        if (exit != 0 || !File.Exists(path + ".pub"))
            throw new InvalidOperationException("ssh-keygen couldn't make a key: " + output.Trim());
    }

    /// <summary>The known_hosts line that trusts the host key a device presents.</summary>
    public static string KnownHostsLine(string alias, string hostPublicKey)
    {
        // This keeps the type and the key and drops any comment: "ssh-ed25519 AAAA... root@phone"
        // gives "alias ssh-ed25519 AAAA...". Input with fewer than two fields throws.
        var parts = hostPublicKey.Trim().Split(' ');
        return $"{alias} {parts[0]} {parts[1]}\n";
    }

    /// <summary>
    /// ssh spells the port option -p, and scp spells it -P.
    /// </summary>
    private IEnumerable<string> Options(string portOption) =>
    [
        "-i", key, portOption, port.ToString(),
        "-o", "IdentitiesOnly=yes",          // the key, not the caller's ssh agent
        "-o", "BatchMode=yes",               // never prompt
        "-o", "StrictHostKeyChecking=yes",   // and never trust a key nobody agreed to
        "-o", "UserKnownHostsFile=" + hosts,
        "-o", "HostKeyAlias=" + hostAlias,
        "-o", "ConnectTimeout=5",
        "-o", "ServerAliveInterval=5",       // notice a wedged link
        "-o", "LogLevel=ERROR",              // keeps warnings and the banner out of the output
    ];

    /// <summary>
    /// This is always loopback, reached through the forwarded port. Host keys are looked up under
    /// hostAlias, so known_hosts lines must use that same alias.
    /// </summary>
    private string Destination => "user@127.0.0.1";

    public IReadOnlyList<string> CommandArguments(string command)
    {
        var arguments = new List<string>(Options("-p"))
        {
            Destination,
            command,
        };
        return arguments;
    }

    public Task<(int Code, string Output)> RunAsync(string command, CancellationToken cancellationToken) =>
        CaptureAsync(Tool("ssh"), CommandArguments(command), cancellationToken);

    /// <summary>Copies a file or a directory (with its contents) to the device.</summary>
    public async Task CopyAsync(string localPath, string remotePath, CancellationToken cancellationToken)
    {
        var arguments = Options("-P").ToList();
        if (Directory.Exists(localPath)) arguments.Add("-r");
        arguments.Add(localPath);
        arguments.Add(Destination + ":" + remotePath);

        var (code, output) = await CaptureAsync(Tool("scp"), arguments, cancellationToken);
        if (code != 0)
            throw new IOException("Couldn't copy " + Path.GetFileName(localPath)
                                  + " to the device: " + output.Trim());
    }

    /// <summary>Waits for sshd to accept our key, up to <paramref name="timeout"/>.</summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, Func<bool> givenUp, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline && !givenUp())
        {
            // This exits zero only once the key is accepted. A try can last up to the 5 s connect
            // timeout, and the deadline is checked only between tries.
            if ((await RunAsync("true", cancellationToken)).Code == 0) return true;
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
        return false;
    }

    /// <summary>Runs a program, returning its exit code and its output worth showing.</summary>
    public static async Task<(int Code, string Output)> CaptureAsync(
        string fileName, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(fileName)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            },
        };
        foreach (var argument in arguments) process.StartInfo.ArgumentList.Add(argument);

        var text = new StringBuilder();
        // Both streams go into one buffer in arrival order. The handlers run on other threads,
        // hence the lock.
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) lock (text) text.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) lock (text) text.AppendLine(e.Data); };
        try
        {
            process.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // A tool that can't start comes back as exit code -1, so callers report it like a
            // failed run.
            return (-1, fileName + " couldn't start: " + ex.Message);
        }

        // Nothing is typed in: a tool that reads its standard input gets end of file at once.
        process.StandardInput.Close();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancelling kills the tool and its children. Kill throws if the tool has already
            // exited, and that is ignored.
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            throw;
        }

        // WaitForExitAsync also waits for the redirected streams to end, so the buffer is complete
        // here.
        lock (text) return (process.ExitCode, text.ToString());
    }

    /// <summary>An unused port on this computer, taken and let go of now.</summary>
    public static int FreePort()
    {
        // Port 0 lets the system pick. The port is released on return, so another process may take
        // it before it is used.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
