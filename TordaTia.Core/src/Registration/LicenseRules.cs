using System;
using System.Linq;

namespace TordaTia.Core.Registration;

/// <summary>Asks the registration service to email a code to <paramref name="Email"/>.</summary>
public sealed record VerificationRequest(string Email, string Product);

/// <summary>Registers this computer with the emailed code; the trial started here rides along.</summary>
public sealed record RegistrationRequest(string Email, string Code, string Product, DateTimeOffset? TrialStarted);

/// <summary>The device's token and the signed subscription status.</summary>
public sealed record RegistrationResponse(string DeviceToken, string Status);

/// <summary>The registration entries of the products: only Studio is paid; the explorers are free.</summary>
public static class ProductIds
{
    public const string Studio = "studio";

    /// <summary>The products that need no subscription: Db Explorer and Cache Explorer.</summary>
    private static readonly string[] Free = ["dbexplorer", "cacheexplorer"];

    /// <summary>True for a product that needs no subscription (registering it is optional); any other is paid.</summary>
    public static bool IsFree(string product) => Free.Contains(product, StringComparer.Ordinal);
}

/// <summary>What the licence allows now: its state, why it expired, and the trial days left.</summary>
public sealed record LicenseDecision(LicenseState State, ExpiredReason Reason, int TrialDaysLeft);

/// <summary>
/// The licence rules, applied to what this computer knows: a paid product is free for
/// <see cref="TrialDays"/> days from the first start, then needs an active subscription. A subscription
/// found lapsed gives the same number of days again from when the lapse was found.
/// </summary>
public static class LicenseRules
{
    public const int TrialDays = 30;

    /// <summary>The days into the trial on which a reminder is shown: a week, three days and one day before the end.</summary>
    public static readonly int[] ReminderDays = [TrialDays - 7, TrialDays - 3, TrialDays - 1];

    public static LicenseDecision Decide(string product, SubscriptionStatus? status, DateTimeOffset? trialStarted,
        DateTimeOffset now, DateTimeOffset? lapseFound)
    {
        if (ProductIds.IsFree(product))
            return new(status is null ? LicenseState.Unregistered : LicenseState.Registered, ExpiredReason.None, 0);
        if (status?.State is SubscriptionStates.Active or SubscriptionStates.Free)
            return new(LicenseState.Active, ExpiredReason.None, 0);
        // The trial clock starts at the first start; until then the whole trial is left.
        if (trialStarted is not { } started)
            return new(LicenseState.Trial, ExpiredReason.None, TrialDays);
        var lapsed = status?.State == SubscriptionStates.Lapsed;
        var left = DaysLeft(CurrentTrialStart(started, status, now, lapseFound), now);
        if (left > 0)
            return new(LicenseState.Trial, ExpiredReason.None, left);
        return new(LicenseState.Expired, lapsed ? ExpiredReason.Lapsed : ExpiredReason.TrialEnded, 0);
    }

    /// <summary>
    /// When the days now counting down began: the earlier of this computer's trial start and the one the
    /// service knows (so registering elsewhere doesn't restart it), or, once a subscription has lapsed,
    /// when the lapse was found.
    /// </summary>
    public static DateTimeOffset CurrentTrialStart(DateTimeOffset trialStarted, SubscriptionStatus? status,
        DateTimeOffset now, DateTimeOffset? lapseFound)
    {
        if (status?.State == SubscriptionStates.Lapsed && lapseFound is { } found && found <= now)
            return found;
        return status?.TrialStarted is { } known && known < trialStarted ? known : trialStarted;
    }

    /// <summary>The reminder day due now, if one is due that wasn't shown yet (the latest one passed).</summary>
    public static int? ReminderDue(DateTimeOffset trialStart, DateTimeOffset now, int lastReminderDay)
    {
        var day = (int)Math.Floor((now - trialStart).TotalDays);
        var due = ReminderDays.Where(d => d <= day && d > lastReminderDay).ToArray();
        return due.Length == 0 || day >= TrialDays ? null : due.Max();
    }

    private static int DaysLeft(DateTimeOffset start, DateTimeOffset now)
        => (int)Math.Ceiling(TrialDays - (now - start).TotalDays);
}
