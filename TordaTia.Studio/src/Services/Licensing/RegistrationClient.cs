using System.Net;
using System.Net.Http.Json;
using TordaTia.Core.Registration;

namespace TordaTia.Studio.Services.Licensing;

// What went wrong talking to the registration service. Message is user-facing: it goes straight
// into the registration window. Offline marks failures where trying again later CAN succeed —
// the distinction behind "keep what we already know" vs an error.
internal sealed class RegistrationException(string message, bool offline = false, bool notRegistered = false)
    : Exception(message)
{
    public bool NotRegistered { get; } = notRegistered;    // the device token is unknown or belongs to another email

    public bool Offline { get; } = offline;
}

// Registrations, check-ins, and license deletion over HTTPS, JSON in and out. Knows nothing
// about what an answer means or how it's verified — those belong to LicenseService.
internal sealed class RegistrationClient
{
    private readonly HttpClient _http;

    public RegistrationClient(Uri baseUrl, HttpMessageHandler? handler = null)
    {
        // The 30-second timeout surfaces as TaskCanceledException with the caller's token not
        // cancelled, so it is reported as offline.
        _http = new(handler ?? new HttpClientHandler())
        {
            BaseAddress = baseUrl,
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    public Task SendCodeAsync(string email, string product, CancellationToken cancellationToken) =>
        PostAsync<object>("v1/verification", new VerificationRequest(email, product), cancellationToken);

    public Task<RegistrationResponse> RegisterAsync(string email, string code, string product,
        DateTimeOffset? trialStarted, CancellationToken cancellationToken) =>
        PostAsync<RegistrationResponse>("v1/registrations",
            new RegistrationRequest(email, code, product, trialStarted), cancellationToken)!;

    public async Task<string?> CheckInAsync(string email, string deviceToken, string product,
        CancellationToken cancellationToken) =>
        (await PostAsync<CheckInResponse>("v1/checkin", new CheckInRequest(email, deviceToken, product),
            cancellationToken))!.Status;

    public async Task<string> CheckoutAsync(string email, string deviceToken, CancellationToken cancellationToken) =>
        (await PostAsync<CheckoutResponse>("v1/checkout", new CheckoutRequest(email, deviceToken),
            cancellationToken))!.Url;

    public Task DeleteAsync(string email, string deviceToken, string product, CancellationToken cancellationToken) =>
        SendAsync<object>(HttpMethod.Delete, "v1/registrations",
            new CheckInRequest(email, deviceToken, product), cancellationToken);

    private Task<T?> PostAsync<T>(string path, object? body, CancellationToken cancellationToken) where T : class =>
        SendAsync<T>(HttpMethod.Post, path, body, cancellationToken);

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body,
        CancellationToken cancellationToken) where T : class
    {
        HttpResponseMessage response;
        try
        {
            using HttpRequestMessage request = new(method, path) { Content = JsonContent.Create(body, options: SignedToken.JsonOptions) };
            // A caller's own cancellation is not wrapped below. It propagates as
            // OperationCanceledException, which the purchase poll relies on to stop.
            response = await _http.SendAsync(request, cancellationToken);
        }
        catch (Exception e) when ((e is HttpRequestException or TaskCanceledException) && !cancellationToken.IsCancellationRequested)
        {
            throw new RegistrationException(
                "The registration service can't be reached. Check your internet connection and try again.",
                offline: true);
        }
        using (response)
        {
            // A 401 sets NotRegistered, which makes CheckInAsync forget this computer's
            // registration. Every other status only reports an error.
            if (!response.IsSuccessStatusCode)
                throw new RegistrationException(
                    // 401 only ever means an unknown (or wrong) device token.
                    await ErrorAsync(response, cancellationToken),
                    notRegistered: response.StatusCode is HttpStatusCode.Unauthorized);
            // Callers asking for object, or a body with Content-Length 0, get null without any
            // parsing.
            if (typeof(T) == typeof(object) || response.Content.Headers.ContentLength is 0)
                return null;
            try
            {
                return await response.Content.ReadFromJsonAsync<T>(SignedToken.JsonOptions, cancellationToken);
            }
            catch (System.Text.Json.JsonException)
            {
                // Unreadable JSON is not marked offline, so it is shown as an error rather than
                // retried quietly.
                throw new RegistrationException("The registration service sent an answer that couldn't be read.");
            }
        }
    }

    // Users see the plain-English message the service wrote; a proxy error page or an unexpected
    // body falls back to the status code.
    private static async Task<string> ErrorAsync(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        try
        {
            ErrorResponse? error = await response.Content.ReadFromJsonAsync<ErrorResponse>(
                SignedToken.JsonOptions, cancellationToken);
            // An empty error string counts as no message and falls through to the status-code
            // text.
            if (error?.Error is { Length: > 0 })
                return error.Error;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or NotSupportedException)
        {
            // not JSON: fall through to the generic message
        }
        // 429 gets its own wait-and-retry text. Any other code is shown by number, e.g. "(502)".
        return response.StatusCode is HttpStatusCode.TooManyRequests
            ? "Too many tries in a short time. Wait a few minutes and try again."
            : $"The registration service had a problem ({(int)response.StatusCode}). Try again later.";
    }
}
