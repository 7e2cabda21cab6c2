using System.Reflection;
using System.Security.Cryptography;
using TordaTia.Core;
using TordaTia.Core.Registration;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services.Licensing;

// The Studio's subscription, device registration, and trial, against the shared registration
// service. What this product keeps on THIS computer is THIS computer's own registration: the
// email it registered, the signed subscription status last received for that email, and the
// device's token (in the OS keychain where there is one). Anything stored locally is only a cache.
//
// Enforcement is off until the build supplies a service AND a signing key: dev builds and tests
// must never phone home or be lockable.
internal sealed class LicenseService
{
    private readonly RegistrationSettings _settings;
    private readonly Action _save;
    private readonly RegistrationClient? _client;      // null = no service to talk to
    private readonly ECDsa? _publicKey;                // null = nothing to verify with
    private readonly TimeProvider _time;
    private readonly string _product;
    private readonly SecretStore? _secrets;            // the OS keychain for the device token; null where there isn't one

    public LicenseService(RegistrationSettings settings, Action save, RegistrationClient? client,
        string? publicKey, string product, SecretStore? secrets, TimeProvider? time = null)
    {
        _secrets = secrets;
        _settings = settings;
        _save = save;
        _client = client;
        _product = product;
        _time = time ?? TimeProvider.System;
        try
        {
            // A missing or empty key leaves _publicKey null, which alone keeps Enforced false, so
            // nothing is ever verified or locked.
            _publicKey = publicKey is { Length: > 0 } ? SignedToken.PublicKey(publicKey) : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            // A bad build-time key disables enforcement instead of failing to start.
            _publicKey = null;
        }
    }

    // Wired up from the build's assembly metadata: only the PUBLIC key ships (it can verify
    // answers, not forge them).
    public static LicenseService FromBuild(RegistrationSettings settings, Action save)
    {
        // A base URL that is absent or not absolute gives no client, which also turns enforcement
        // off.
        RegistrationClient? client =
            Uri.TryCreate(BuildConfiguration("RegistrationBaseUrl"), UriKind.Absolute, out Uri? url)
                ? new RegistrationClient(url) : null;
        SecretStore? secrets = SecretStore.IsAvailable
            ? new SecretStore("tordatia-registration", "TordaTia:registration:", "Ixsavia.dev registration")
            : null;
        return new LicenseService(settings, save, client, BuildConfiguration("RegistrationPublicKey"),
            Core.Product.Current.Id, secrets);
    }

    // True only when this build can actually ask for — and verify — a subscription. Wherever
    // enforcement is off, Decision falls back to keeping every feature of this product usable.
    public bool Enforced => _client is not null && _publicKey is not null;

    // This build's registration entry (Core.Registration.ProductIds).
    public string Product => _product;
    public bool IsStudio => !ProductIds.IsFree(_product);

    // The email this installation registered, if any.
    public string? Email => _settings.Email;

    // The subscription status THIS computer has received for its registered email, verified with
    // the app's public key; null unless an answer was received that verifies and matches that
    // email. A missing entry reads unlicensed, never as an active subscription — unless this build
    // can't even check.
    public SubscriptionStatus? Status
    {
        get
        {
            // The answer is verified again on every read rather than cached verified. An answer
            // signed for a different email than the one stored reads as null, i.e. unlicensed.
            if (_publicKey is not null && _settings.Status is { } signed)
            {
                var status = SignedToken.Verify<SubscriptionStatus>(signed, _publicKey);
                if (status is not null && status.Email == SignedToken.NormalizeEmail(_settings.Email ?? ""))
                    return status;
            }
            return null;
        }
    }

    /// <summary>
    /// Without enforcement, a paid product reads Active and a free one Free, so an unconfigured
    /// build never locks anything.
    /// </summary>
    public LicenseDecision Decision =>
        Enforced ? LicenseRules.Decide(_product, Status, _settings.TrialStarted, _time.GetUtcNow(),
                                       _settings.LapseFound)
                 : new(IsStudio ? LicenseState.Active : LicenseState.Free, default, 0);

    public bool IsExpired => Decision.State == LicenseState.Expired;

    /// <summary>
    /// Registered needs all three together: an email, a device token (keychain or settings), and a
    /// status that verifies for that email.
    /// </summary>
    public bool IsRegistered => _settings.Email is not null && DeviceToken is not null && Status is not null;

    public event Action? Changed;

    // Start the trial the first time the Studio launches; only a product that isn't free has a
    // trial clock, and it is started once.
    public void StartTrial()
    {
        // Only a missing start date sets the clock. Forget leaves TrialStarted alone, so
        // re-registering never restarts the trial.
        if (IsStudio && _settings.TrialStarted is null)
        {
            _settings.TrialStarted = _time.GetUtcNow();
            _save();
        }
    }

    // The trial reminder day due now, or null for no reminder. A returned day is recorded at once
    // so one boot never re-shows it.
    public int? TakeReminder()
    {
        DateTimeOffset now = _time.GetUtcNow();
        // Reminders exist only while enforced and in the trial state. A subscribed, free or
        // expired build gets none.
        if (!Enforced || Decision.State != LicenseState.Trial || _settings.TrialStarted is not { } trialStarted)
            return null;
        int? day = LicenseRules.ReminderDue(
            LicenseRules.CurrentTrialStart(trialStarted, Status, now, _settings.LapseFound), now,
            _settings.LastReminderDay);
        if (day is not { } d) return null;
        // Recorded and saved before returning, so a crash or a second call in the same boot can't
        // show the same day twice.
        _settings.LastReminderDay = d;
        _save();
        return d;
    }

    public Task SendCodeAsync(string email, CancellationToken cancellationToken) =>
        Client.SendCodeAsync(email.Trim(), _product, cancellationToken);

    // Registers this computer; the trial started on it rides along for products that have one.
    public async Task RegisterAsync(string email, string code, CancellationToken cancellationToken)
    {
        DateTimeOffset? value = IsStudio ? _settings.TrialStarted : null;
        RegistrationResponse response = await Client.RegisterAsync(email.Trim(), code.Trim(), _product,
            value, cancellationToken);
        // Checked before anything is stored, so a bad answer leaves the previous email and device
        // token untouched. Keep would only reject it after they had been overwritten.
        if (!IsSigned(response.Status))
            throw new RegistrationException(
                "The registration service's answer isn't signed with this app's key, so it can't be trusted.");
        // Stored normalized because Status compares this against the email inside the signed
        // answer.
        _settings.Email = SignedToken.NormalizeEmail(email);
        DeviceToken = response.DeviceToken;
        Keep(response.Status);
    }

    // Refreshes this computer's cached answer. Failures are swallowed: the cached answer (or the
    // trial) sees this device through until a later check succeeds; a definitive "this device is
    // no longer known" forgets the stored registration instead.
    public async Task<bool> CheckInAsync(CancellationToken cancellationToken)
    {
        // Returns false without any network traffic unless enforced, paid, and fully registered.
        // Callers polling this just see "no change".
        if (!Enforced || !IsStudio || _settings.Email is not { } email || DeviceToken is not { } deviceToken)
            return false;
        string? answer;
        try
        {
            answer = await Client.CheckInAsync(email, deviceToken, _product, cancellationToken);
        }
        catch (RegistrationException e) when (e.NotRegistered)
        {
            Log.Write("Registration check-in refused: " + e.Message);
            // Only a definitive 401 forgets the registration. Offline or other service errors keep
            // the cached answer.
            Forget();
            return false;
        }
        catch (RegistrationException e)
        {
            // Being offline is expected and would flood the log, so only other failures are
            // written.
            if (!e.Offline) Log.Write("Registration check-in failed: " + e.Message);
            return false;
        }
        if (!IsSigned(answer))
        {
            Log.Write("Registration check-in: the answer isn't signed with this app's key; ignored");
            return false;
        }
        Keep(answer);
        return true;
    }

    // A checkout link for this computer's account, to open in the browser.
    public Task<string> CheckoutAsync(CancellationToken cancellationToken)
    {
        if (_settings.Email is not { } email || DeviceToken is not { } deviceToken)
            throw new RegistrationException("Register with your email address first.");
        return Client.CheckoutAsync(email, deviceToken, cancellationToken);
    }

    public async Task DeleteRegistrationAsync(CancellationToken cancellationToken)
    {
        string email = _settings.Email
            ?? throw new RegistrationException("This computer isn't registered.");
        string deviceToken = DeviceToken ?? throw new RegistrationException(
            "This computer isn't registered.");
        await Client.DeleteAsync(email, deviceToken, _product, cancellationToken);
        Forget();
    }

    // Drops ONLY this computer's stored registration (the email, status and device token) — the
    // trial clock is untouched.
    public void Forget()
    {
        _secrets?.Delete(_product);
        _settings.Email = null;
        _settings.Status = null;
        _settings.DeviceToken = null;
        _save();
        Changed?.Invoke();
    }

    // Lets anything showing the registration restyle.
    public void Refresh() => Changed?.Invoke();

    // Whether an answer verifies with this app's public key; nothing verifies without one.
    private bool IsSigned(string? status) => _publicKey is not null
        && SignedToken.Verify<SubscriptionStatus>(status, _publicKey!) is not null;

    // Stores one signed answer. A subscription found lapsed right after being active records when
    // that was found and restarts the reminders; an active one clears it.
    private void Keep(string? status)
    {
        if (!IsSigned(status))
            throw new RegistrationException(
                "The registration service's answer isn't signed with this app's key, so it can't be trusted.");
        // Read before overwriting, because Status is derived from _settings.Status.
        string? before = Status?.State;
        _settings.Status = status;
        switch (Status?.State)
        {
            case "lapsed":
                // Only the active-to-lapsed transition stamps LapseFound and resets the reminders
                // to day 0. A repeat "lapsed" keeps the first stamp, so reminders don't restart at
                // every check-in.
                if (before == "active")
                {
                    _settings.LapseFound = _time.GetUtcNow();
                    _settings.LastReminderDay = 0;
                }
                break;
            case "active":
                _settings.LapseFound = null;
                break;
        }
        _save();
        Changed?.Invoke();
    }

    private RegistrationClient Client =>
        _client ?? throw new RegistrationException("This build of the app has no registration service to talk to.");

    // The device token lives in the OS keychain where it can; the settings hold it only where the
    // keychain isn't there or didn't take it.
    private string? DeviceToken
    {
        // The keychain copy wins. The settings copy is used only where there is no keychain or it
        // holds nothing for this product.
        get => _secrets?.Read(_product) ?? _settings.DeviceToken;
        set
        {
            if (value is not null && (_secrets?.Save(_product, value) ?? false))
            {
                // Once the keychain took the token, the plain settings copy is cleared so the
                // token exists in one place.
                _settings.DeviceToken = null;
                return;
            }
            _settings.DeviceToken = value;
        }
    }

    // A value the build stamped into the assembly's metadata; null when absent or empty.
    internal static string? BuildConfiguration(string key)
    {
        string? value = typeof(LicenseService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;
        return value is { Length: > 0 } ? value : null;
    }
}
