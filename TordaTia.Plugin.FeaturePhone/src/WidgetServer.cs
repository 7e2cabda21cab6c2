/*
 * Serves a folder to a browser on this machine only. The constructor binds a listener to loopback,
 * lets the OS pick the port and starts the accept loop. Each connection runs on its own task: it
 * reads one request head, builds the whole response in memory through Respond, writes it and
 * closes the connection. Respond serves a built-in phone page at PhonePath and maps any other path
 * to a file under the root through Resolve. The shared `_stop` token ends the accept loop and
 * every per-connection timeout, and DisposeAsync cancels it before stopping the listener.
 */
using System.Net.Sockets;
using System.Text;

namespace TordaTia.Plugin.FeaturePhone;

/// <summary>
/// Serves a widget project's output folder over loopback HTTP, for the
/// preview frame.
/// </summary>
internal sealed class WidgetServer : IAsyncDisposable
{
    /// <summary>
    /// The phone page comes from an embedded asset, so a file at this path under the root is never
    /// served.
    /// </summary>
    public const string PhonePath = "/__phone/";

    private readonly TcpListener _listener;
    private readonly string _root;
    private readonly Task _accepting;
    private readonly CancellationTokenSource _stop = new();

    private WidgetServer(string root)
    {
        // Normalised once here, so Resolve's prefix check compares two absolute paths.
        _root = Path.GetFullPath(root);
        // Port 0 makes the OS choose a free port, which is read back from LocalEndpoint only after
        // Start.
        _listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        _listener.Start();
        Port = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port;
        // The loop starts in the constructor; its task is kept so DisposeAsync can wait for it to
        // end.
        _accepting = AcceptAsync();
    }

    public static WidgetServer Start(string root) => new(root);

    public int Port { get; }

    public Uri Address => new($"http://127.0.0.1:{Port}/");

    public Uri PhoneAddress => new(Address, PhonePath);

    private async Task AcceptAsync()
    {
        // A cancelled token, or a listener stopped by DisposeAsync, makes the accept throw, and
        // the loop breaks.
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            { break; }

            // Not awaited, so one slow client never holds up accepting; ServeAsync catches its own
            // expected failures.
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        // The client is disposed on every exit, including the early return when no head arrives.
        using (client)
        try
        {
            // A stalled client can't hold a thread: anything this slow isn't a browser.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
            // The 30 seconds cover reading the head and writing the response together.
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream, timeout.Token);
            if (head is null) return;                              // a health check, or a vanished client

            var response = Respond(head);
            await stream.WriteAsync(response, timeout.Token);
        }
        catch (Exception ex) when (ex is IOException
                                 or OperationCanceledException
                                 or SocketException
                                 or ObjectDisposedException)
        { }
    }

    /// <summary>The request line and headers, or null when the client hangs up before finishing them.</summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken cancellationToken)
    {
        // A head longer than 16 KiB without its blank line returns null, and the client gets no
        // response.
        var buffer = new byte[16 * 1024];
        var length = 0;
        while (length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(length), cancellationToken);
            if (read == 0) return null;
            length += read;
            // The whole buffer is decoded again after every read, so a CRLFCRLF split across two
            // reads is still found.
            var text = Encoding.ASCII.GetString(buffer, 0, length);
            if (text.Contains("\r\n\r\n", StringComparison.Ordinal)) return text;
        }
        return null;
    }

    /// <summary>The bytes of the response to a request head: the file, or a plain-speaking error.</summary>
    internal byte[] Respond(string head)
    {
        // The text before the first CRLF is the request line, for example "GET /a.js HTTP/1.1"
        // gives three parts. With no CRLF, IndexOf gives -1, the Max makes it 0, and the empty
        // line gets a 400.
        var line = head[..Math.Max(0, head.IndexOf("\r\n", StringComparison.Ordinal))].Split(' ');
        if (line.Length < 3)
            return Response(400, "Bad Request", "text/plain", "Bad request"u8.ToArray(), withBody: true);

        var method = line[0];
        if (method is not ("GET" or "HEAD"))
            return Response(405, "Method Not Allowed", "text/plain", "Only GET and HEAD"u8.ToArray(), withBody: true, extra: "Allow: GET, HEAD\r\n");

        // Query and fragment are cut off before unescaping, so "/a%20b.js?v=2" becomes "/a b.js",
        // while an escaped "%3F" stays in the path.
        var target = Uri.UnescapeDataString(line[1].Split('?', '#')[0]);
        // HEAD gets the same headers as GET, including the Content-Length of the body it doesn't
        // receive.
        var withBody = method == "GET";

        // "/__phone" is sent to "/__phone/", so the page is only ever served at the address with
        // the slash.
        if (target == PhonePath.TrimEnd('/'))
            return Response(301, "Moved Permanently", "text/plain", [], withBody, extra: $"Location: {PhonePath}\r\n");

        if (target == PhonePath)
            return Response(200, "OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(WidgetTemplates.Asset("phone.html")), withBody);

        var file = Resolve(target);
        return file is null
            ? Response(404, "Not Found", "text/plain", Encoding.UTF8.GetBytes($"{target} isn't in {_root}"), withBody)
            : Response(200, "OK", ContentType(file), File.ReadAllBytes(file), withBody);
    }

    /// <summary>The file behind a request path, or null. No ".." escapes the root.</summary>
    internal string? Resolve(string path)
    {
        // Leading slashes are removed so Path.Combine doesn't treat the path as rooted; "/"
        // becomes "" and names the root itself.
        var relative = path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
        string full;
        // GetFullPath collapses ".." segments; a path it rejects becomes a 404.
        try { full = Path.GetFullPath(Path.Combine(_root, relative)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return null; }

        // The trailing separator keeps a root such as "C:\w" from matching a sibling such as
        // "C:\web"; the equality test lets the root itself through.
        var root = Path.TrimEndingDirectorySeparator(_root) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, Path.TrimEndingDirectorySeparator(_root), StringComparison.OrdinalIgnoreCase))
            return null;                                           // .. etc.

        // A folder is served as its index.html; if there isn't one, the single-page fallback below
        // decides.
        if (Directory.Exists(full)) full = Path.Combine(full, "index.html");
        if (File.Exists(full)) return full;

        // Single-page apps navigate to A/B/C; only for a path without an extension, so a missing asset is still a 404.
        var page = Path.Combine(_root, "index.html");
        // "/settings/about" has no extension and gets the root index.html; a missing
        // "/img/logo.png" stays null and becomes a 404.
        return Path.GetExtension(relative).Length == 0 && File.Exists(page) ? page : null;
    }

    private static byte[] Response(int status, string reason, string contentType, byte[] body, bool withBody, string extra = "")
    {
        // Every response closes the connection, matching the one request read per client; `extra`
        // must end with its own CRLF.
        var header = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n{extra}\r\n";
        var head = Encoding.ASCII.GetBytes(header);
        if (!withBody) return head;

        var all = new byte[head.Length + body.Length];
        head.CopyTo(all, 0);
        body.CopyTo(all, head.Length);
        return all;
    }

    /// <summary>What the browser needs to treat each file as itself. A single-page app's routes have no extension and are served as its index.html above.</summary>
    internal static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".mjs" or ".cjs" or ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" or ".map" => "application/json; charset=utf-8",
        ".webmanifest" => "application/manifest+json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpeg" or ".jpg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".ico" => "image/x-icon",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        ".ttf" => "font/ttf",
        ".mp4" => "video/mp4",
        ".m4a" => "audio/mp4",
        ".mp3" => "audio/mpeg",
        ".m3u8" => "application/vnd.apple.mpegurl",
        ".ts" => "video/mp2t",
        ".txt" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Cancelling first also cancels the per-connection timeouts linked to `_stop`; stopping the
    /// listener ends a pending accept; the token source is disposed only after the loop has
    /// finished.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        try { await _accepting; }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
        _stop.Dispose();
    }
}
