using System.Threading.Tasks;

namespace TordaTia.Studio.Services.Licensing;

internal sealed partial class LicenseFlow
{
    /// <summary>The trial reminder due at this start, if any: how many days are left, with the way to subscribe.</summary>
    private async Task StartupPromptAsync()
    {
        // TakeReminder records the day at once, so each reminder shows one time only.
        if (_license.TakeReminder() is null)
        {
            return;
        }

        string? answer = await _ide.ShowMessageAsync(Title,
            $"Your free trial of MelvoDex has {Days(_license.Decision.TrialDaysLeft)} left. " +
            "After it, MelvoDex needs a subscription.",
            "_Subscribe…",
            "_Later");
        if (answer == "Subscribe…")
        {
            await SubscribeAsync();
        }
    }
}
