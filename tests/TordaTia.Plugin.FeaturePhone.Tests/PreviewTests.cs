/*
 * Tests the Run path of both build providers. PreviewAsync starts RunAsync with an OpenBrowser
 * hook that completes a TaskCompletionSource with the preview address. It then fetches the phone
 * page and the framed page over HTTP, and cancels the run, which is expected to end with exit code
 * 0. The last test feeds raw request text straight to WidgetServer.Respond, and then sends one
 * request over a real loopback socket.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using TordaTia.Sdk;
using TordaTia.Tests;

namespace TordaTia.Plugin.FeaturePhone.Tests;

/// <summary>Run: the app or widget served on 127.0.0.1 and its phone preview opened; and the server's rules.</summary>
public sealed class PreviewTests
{
    /// <summary>
    /// One client is shared by every test in the class.
    /// </summary>
    static readonly HttpClient Http = new();

    /// <summary>Runs until the preview opens, fetches it and the page it frames, then stops the run.</summary>
    static async Task<(string Phone, string Page, string Said)> PreviewAsync(Func<Action<Uri>, IBuildProvider> provider, string folder, string page)
    {
        // RunContinuationsAsynchronously stops the rest of PreviewAsync from running inline inside
        // the provider's OpenBrowser call, which would otherwise hold up the provider while the
        // test fetches pages.
        var opened = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        var output = new RecordingPane();
        using var stop = new CancellationTokenSource();
        // The run is not awaited yet because it keeps serving until cancelled. TrySetResult
        // ignores any second call to open.
        var run = provider(uri => opened.TrySetResult(uri)).RunAsync(new BuildContext(folder, null!), output, stop.Token);

        // WaitAsync throws a TimeoutException after 30 seconds, so a preview that never opens
        // fails the test instead of hanging it.
        var address = await opened.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Equal("127.0.0.1", address.Host);
        var phone = await Http.GetStringAsync(address);
        // Resolving against the preview address makes an absolute path such as "/index.html"
        // replace the address's path and query.
        var framed = await Http.GetStringAsync(new Uri(address, page));

        stop.Cancel();
        // Cancelling is the normal way a run ends, so the exit code is 0 and not an error.
        Assert.Equal(0, await run);
        return (phone, framed, output.Text);
    }

    [Fact]
    public async Task Running_a_KaiOS_app_without_a_device_serves_it_to_the_phone_preview()
    {
        using var app = new TempFolder();
        Apps.WriteKaiOs2(app);

        // With NoDevices there is nothing to install on, so the run serves the app to the browser
        // preview.
        var (phone, page, said) = await PreviewAsync(open => new KaiOsBuildProvider(NoDevices.Instance) { OpenBrowser = open }, app.Path, "/index.html");

        // The start page appears URL-encoded in the logged address: %2F is '/'.
        Assert.Contains("phone=kaios&start=%2Findex.html", said);
        Assert.Contains("SoftLeft", phone);
        Assert.Contains("<script src=\"app.js\" defer>", page);
        Assert.Contains("Stopped serving the app.", said);
        // Running first packages the app, so the zip exists afterwards.
        Assert.True(File.Exists(Path.Combine(app.Path, "bin", "application.zip")));
    }

    [Fact]
    public async Task Running_a_plain_widget_serves_its_folder_to_the_phone_preview()
    {
        using var widget = new TempFolder();
        widget.Write("cloudphone.json", """{ "name": "Plain" }""");
        widget.Write("index.html", "<h1>Plain</h1>\n");

        var (phone, page, said) = await PreviewAsync(open => new WidgetBuildProvider { OpenBrowser = open }, widget.Path, "/");

        Assert.Contains("<iframe", phone);
        // A request for "/" returns index.html byte for byte.
        Assert.Equal("<h1>Plain</h1>\n", page);
        Assert.Contains("Stopped serving the widget.", said);
    }

    /// <summary>
    /// Respond takes the whole request text, ended by a blank line, and returns the raw response
    /// bytes.
    /// </summary>
    static string Ask(WidgetServer server, string request) =>
        Encoding.UTF8.GetString(server.Respond(request + "\r\n\r\n"));

    [Fact]
    public async Task The_server_keeps_to_its_folder_routes_pages_and_answers_only_GET_and_HEAD()
    {
        using var site = new TempFolder();
        site.Write("index.html", "home");
        site.Write("js/app.js", "code");
        using var secret = new TempFolder();
        // await using calls DisposeAsync at the end of the test, which stops the server.
        await using var server = WidgetServer.Start(site.Path);

        // The query string is ignored when mapping the path to a file.
        Assert.EndsWith("\r\n\r\ncode", Ask(server, "GET /js/app.js?v=2 HTTP/1.1"));
        Assert.Contains("Content-Type: text/javascript", Ask(server, "GET /js/app.js HTTP/1.1"));
        // An extensionless path that names no file falls back to index.html, so pages can be
        // routed. A missing .js file gets a 404 instead.
        Assert.EndsWith("\r\n\r\nhome", Ask(server, "GET /settings/page HTTP/1.1"));
        Assert.StartsWith("HTTP/1.1 404", Ask(server, "GET /missing.js HTTP/1.1"));
        // A path that climbs into a sibling folder is refused with a 404, even though that folder
        // exists.
        Assert.StartsWith("HTTP/1.1 404", Ask(server, $"GET /../{Path.GetFileName(secret.Path)}/x.txt HTTP/1.1"));
        // Percent-encoded dots that decode to ".." are refused in the same way.
        Assert.StartsWith("HTTP/1.1 404", Ask(server, "GET /%2e%2e/etc/passwd HTTP/1.1"));
        Assert.StartsWith("HTTP/1.1 301", Ask(server, "GET /__phone HTTP/1.1"));
        // HEAD gets headers only, so the response ends right at the blank line.
        Assert.EndsWith("\r\n\r\n", Ask(server, "HEAD /index.html HTTP/1.1"));
        Assert.StartsWith("HTTP/1.1 405", Ask(server, "POST / HTTP/1.1"));
        Assert.StartsWith("HTTP/1.1 400", Ask(server, "nonsense"));

        // And over the socket, where the server listens on loopback alone.
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, server.Port);
        await client.GetStream().WriteAsync("GET /js/app.js HTTP/1.1\r\nHost: x\r\n\r\n"u8.ToArray());
        // ReadToEndAsync returns only once the server closes the connection after its one
        // response.
        var answer = await new StreamReader(client.GetStream()).ReadToEndAsync();
        Assert.EndsWith("code", answer);
    }
}
