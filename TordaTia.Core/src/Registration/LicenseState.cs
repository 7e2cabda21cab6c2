/*
 * Names the license states and expiry reasons, where None means not expired, and defines four
 * lowercase subscription state strings as constants.
 */
namespace TordaTia.Core.Registration;

public enum LicenseState
{
    Trial,
    Active,
    Expired,
    Registered,
    Unregistered,
    /// <summary>A free product: nothing to register or subscribe to.</summary>
    Free,
}

public enum ExpiredReason
{
    None,
    TrialEnded,
    Lapsed,
}

public static class SubscriptionStates
{
    public const string Free = "free";
    public const string Active = "active";
    public const string Lapsed = "lapsed";
    public const string None = "none";
}
