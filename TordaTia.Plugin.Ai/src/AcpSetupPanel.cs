/*
 * Builds an Avalonia panel with two stacked groups: one shows where the agent's program is, and
 * the other shows its sign-in state and method buttons. Choosing a file, clearing the choice and
 * attaching the panel all lead to CheckAsync, which clears and rebuilds the method buttons from
 * the status the agent reports. Checks and non-terminal sign-ins share one cancellation source in
 * _working, so starting either cancels whichever was running. Detaching the panel cancels it as
 * well. A non-terminal sign-in that finishes calls CheckAsync again, so the status and buttons
 * show the new state.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

// Sets up an agent. It finds the agent's program, or lets one be chosen, then checks the agent's
// sign-in and offers the sign-in methods the agent advertises. A method that runs in a terminal is
// started there. Any other method is run by the agent, and the sign-in is checked again afterwards.
internal sealed class AcpSetupPanel : StackPanel
{
    private readonly AcpAgentKind _kind;
    private readonly AgentSetup _setup;
    private readonly TextBlock _programStatus = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 380 };
    private readonly Button _choose = new() { Content = "_Choose…", Padding = new Avalonia.Thickness(6, 2) };
    private readonly Button _usePath = new() { Content = "Use PATH", Padding = new Avalonia.Thickness(6, 2) };
    private readonly TextBlock _signInStatus = new() { TextWrapping = Avalonia.Media.TextWrapping.Wrap, MaxWidth = 380 };
    private readonly Button _check = new() { Content = "Check _again", Padding = new Avalonia.Thickness(6, 2) };
    private readonly WrapPanel _methods = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, ItemSpacing = 6, LineSpacing = 4 };
    /// <summary>
    /// Holds the cancellation source for the running check or sign-in. A new one replaces it each
    /// time either starts, and it is cancelled when the panel leaves the visual tree.
    /// </summary>
    private CancellationTokenSource? _working;

    public AcpSetupPanel(AcpAgentKind kind, AgentSetup setup)
    {
        _kind = kind;
        _setup = setup;
        Spacing = 6;

        _choose.Click += async (_, _) => await ChooseAsync();
        _usePath.Click += async (_, _) =>
        {
            // With no stored choice, Program asks FindProgram with null, and ShowProgram then
            // hides this button.
            _setup.Program = null;
            ShowProgram();
            await CheckAsync();
        };
        _check.Click += async (_, _) => await CheckAsync();

        Children.Add(new StackPanel
        {
            Spacing = 4,
            Children =
            {
                _programStatus,
                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6, Children = { _choose, _usePath } },
            },
        });
        Children.Add(new StackPanel
        {
            Spacing = 4,
            Children = { _signInStatus, _methods, _check },
        });

        ShowProgram();

        // Checking on attach rather than in the constructor means the panel has a TopLevel, which
        // IsAttached uses to recognise a cancellation caused by leaving.
        AttachedToVisualTree += async (_, _) => await CheckAsync();
        DetachedFromVisualTree += (_, _) => _working?.Cancel();
    }

    /// <summary>
    /// Recomputed on every read, so ShowProgram and CheckAsync always use the current lookup rather
    /// than a cached path.
    /// </summary>
    private string? Program => _kind.FindProgram(_setup.Program);

    private void ShowProgram()
    {
        // Three cases: a resolved program shows its path; a stored choice that no longer resolves
        // asks for a new choice; no choice at all shows the install hint.
        _programStatus.Text = Program is { } found
            ? $"Its program: {found}"
            : _setup.Program is { } named
                ? $"{named} isn't there any more. Choose its program again, or find it on PATH."
                : $"{_kind.DefaultName}'s program isn't on PATH. {_kind.InstallHint} Or choose where it is.";
        // The button's only effect is to clear a stored choice, so it is shown only when one
        // exists.
        _usePath.IsVisible = _setup.Program is not null;
    }

    private async Task ChooseAsync()
    {
        // A panel without a TopLevel has no storage provider, so there is nothing to open.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
        var files = await storage.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = $"{_kind.DefaultName}'s Program",
            AllowMultiple = false,
        });
        // A cancelled picker returns an empty list, and a file with no local path is ignored too.
        if (files.Count == 0 || files[0].TryGetLocalPath() is not { } path) return;

        _setup.Program = path;
        ShowProgram();
        await CheckAsync();
    }

    private async Task CheckAsync()
    {
        // Cleared first so that a check with no program, or a check that fails, leaves no stale
        // buttons.
        _methods.Children.Clear();
        var program = Program;
        if (program is null)
        {
            _signInStatus.Text = "Its sign-in is checked once its program is found.";
            _check.IsVisible = false;
            return;
        }

        // Cancels any earlier check or sign-in, then gives this check 60 seconds before its token
        // fires.
        _working?.Cancel();
        _working = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var token = _working.Token;
        _check.IsVisible = true;
        // Kept disabled while the check runs so it can't be started again; the finally block
        // re-enables it.
        _check.IsEnabled = false;
        _signInStatus.Text = $"Starting {_kind.DefaultName} to check its sign-in…";

        var key = _setup.Key;

        try
        {
            // Task.Run keeps the agent's start-up off the UI thread, and the await resumes where
            // the controls can be updated.
            var status = await Task.Run(() => _kind.CheckAsync(program, key, token), token);
            var agent = status.AgentName ?? _kind.DefaultName;
            Button? terminalButton = null;
            // The terminal button is added before the SignedIn test, so it also appears when the
            // agent is already ready.
            if (status.AuthMethods.Count == 0 && _kind.SignInArguments is { } arguments)
            {
                terminalButton = new Button { Content = "Sign in in the _Terminal", Padding = new Avalonia.Thickness(6, 2) };
                ToolTip.SetTip(terminalButton, $"Runs {Path.GetFileName(program)} {string.Join(' ', arguments)}");
                terminalButton.Click += async (_, _) => await SignInAsync(program, new AcpAuthMethod(
                    "own", "Terminal", null, arguments, null, null));
                _methods.Children.Add(terminalButton);
            }

            if (status.SignedIn)
            {
                _signInStatus.Text = $"{agent} is ready.";
                _setup.Ready();
                return;
            }

            // For example, no advertised methods and no SignInArguments gives the message about
            // signing in with the agent's own command line.
            _signInStatus.Text = status.AuthMethods.Count == 0
                ? _kind.SignInArguments is null
                    ? $"{agent} isn't signed in, and doesn't say how to sign in. Sign in with its own command line, then check again."
                    : $"{agent} isn't signed in. Sign in in the Terminal, then check again."
                : $"{agent} isn't signed in. Sign in:";

            foreach (var method in status.AuthMethods)
            {
                var button = new Button { Content = method.Name, Padding = new Avalonia.Thickness(6, 2) };
                ToolTip.SetTip(button, method.Description);
                button.Click += async (_, _) => await SignInAsync(program, method);
                _methods.Children.Add(button);
            }
        }
        catch (OperationCanceledException) when (!IsAttached)
        {
            // Left before the check finished.
        }
        catch (Exception e)
        {
            _signInStatus.Text = $"Couldn't start {_kind.DefaultName} to check: {e.Message}";
        }
        finally
        {
            _check.IsEnabled = true;
        }
    }

    private bool IsAttached => TopLevel.GetTopLevel(this) is not null;

    // A terminal method is run in a terminal from the user's home folder. Any other method is run by
    // the agent, and then the sign-in is checked again.
    private async Task SignInAsync(string program, AcpAuthMethod method)
    {
        // Returns without touching _working, so a check that is running carries on.
        if (method.IsTerminal)
        {
            if (_setup.Shell is not { } shell)
            {
                _signInStatus.Text = $"Sign in with {_kind.DefaultName}'s own command line, then check again.";
                return;
            }

            var folder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The method's own command is used if it has one; otherwise the agent's program runs
            // with the method's arguments.
            shell.RunInTerminal($"{_kind.DefaultName} sign-in", method.TerminalCommand ?? program, method.TerminalArguments, folder, method.TerminalEnvironment);
            _signInStatus.Text = $"Sign in to {_kind.DefaultName} in the terminal, then check again.";
            return;
        }

        _working?.Cancel();
        // Ten minutes leaves time to finish in a browser, and cancelling first stops any check
        // still running.
        _working = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var token = _working.Token;
        // Disables every method button so that two sign-ins can't overlap.
        _methods.IsEnabled = false;
        _signInStatus.Text = $"Signing in with {method.Name}… If a browser page opened, finish there.";
        var key = _setup.Key;

        try
        {
            await Task.Run(() => _kind.AuthenticateAsync(program, key, method.Id, token), token);
            // Rebuilds the status and buttons, and replaces _working again.
            await CheckAsync();
        }
        catch (OperationCanceledException)
        {
            // Reached on the ten-minute timeout, on leaving the tree, or when a newer check
            // cancels this sign-in.
            _signInStatus.Text = "The sign-in was stopped.";
        }
        catch (Exception e)
        {
            _signInStatus.Text = $"The sign-in didn't work: {e.Message}";
        }
        finally
        {
            _methods.IsEnabled = true;
        }
    }
}
