using System.Threading.Tasks;

namespace RiverBirch;

/// The app's modal dialogs
public interface IDialogs
{
    /// Shows the message with the given buttons and returns the text of the one taken; null when closed without one
    Task<string?> ShowMessageAsync(string title, string message, params string[] buttons);

    /// Asks for one line; null when cancelled. Unless exact, the answer is trimmed and a blank one asks again
    Task<string?> PromptAsync(string title, string message, string initial = "", string okLabel = "OK", bool exact = false);
}
