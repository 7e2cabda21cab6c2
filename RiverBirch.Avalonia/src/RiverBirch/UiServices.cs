namespace RiverBirch;

/// What an app asks of the device it runs on, for one window: its UI thread, file pickers, clipboard,
/// launcher and dialogs. A record, so one of them can be swapped with `with`
public sealed record UiServices(IUiThread Thread, IFilePicker Files, IClipboard Clipboard, ILauncher Launcher, IDialogs Dialogs);
