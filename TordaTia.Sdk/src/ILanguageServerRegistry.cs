using System.Text.Json;

namespace TordaTia.Sdk;

public interface ILanguageServerRegistry
{
    /// <summary>
    /// Register a server before RequestAsync names its id. A null result covers both a failed start
    /// and an error reply, which callers can't tell apart.
    /// </summary>
    void Register(LanguageServerDefinition server);

    /// <summary>
    /// Sends a request to a registered server and returns the "result" member of its reply. The
    /// server starts on the first request. Null: the server failed to start, or the reply had an
    /// error. A null request <paramref name="path"/> means the server's own.
    /// </summary>
    Task<JsonElement?> RequestAsync(string serverId, string method, object parameters,
        string path = null, CancellationToken cancellationToken = default);
}
