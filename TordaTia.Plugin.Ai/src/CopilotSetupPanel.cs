/*
 * Settings panel with two rows: one to download Copilot's runtime, one to sign in to GitHub.
 * ShowRuntime keeps the buttons in line with the runtime's state. A finished download leads to a
 * sign-in check, and every check that finds the user signed in calls the ready callback. Download
 * and browser sign-in share one cancellation source: starting either cancels the other, and
 * detaching the panel cancels whichever is running.
 */
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.TextFormatting;
using Avalonia.Threading;
using GitHub.Copilot;
using System.Text.Json.Nodes;
using GitHub.Copilot.Rpc;
using TordaTia.Sdk;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System.Threading.Channels;
using StreamJsonRpc;
using System.Text.Json;
using System;
using Avalonia.LogicalTree;
using System.ComponentModel;
using Avalonia.Input;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
namespace TordaTia.Plugin.Ai;

sealed class CopilotSetupPanel : StackPanel
{
	const string LicenseUrl = "https://github.com/github/copilot-cli/blob/main/LICENSE.md";
	readonly CopilotRuntime _runtime;
	/// <summary>
	/// Returns the GitHub token the host holds; a null or empty result means no token was given.
	/// </summary>
	readonly Func<string> _key;
	readonly Action _ready;
	readonly TextBlock _runtimeStatus = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
	readonly Button _download = new() { Content = "_Download" };
	readonly Button _license = new() { Content = "License", Padding = new(6, 2) };
	readonly ProgressBar _progress = new() { Minimum = 0, Maximum = 1, IsVisible = false, Height = 6 };
	readonly TextBlock _signInStatus = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
	readonly Button _signIn = new() { Content = "Sign _in with GitHub" };
	readonly Button _check = new() { Content = "Check _again", Padding = new(6, 2) };
	/// <summary>
	/// Used only by DownloadAsync and SignInAsync; CheckSignInAsync runs without it.
	/// </summary>
	CancellationTokenSource? _working;

	public CopilotSetupPanel(CopilotRuntime runtime, Func<string> key, Action ready)
	{
		_runtime = runtime; _key = key; _ready = ready;

		Spacing = 6;
		_download.Click += async (_, __) => await DownloadAsync();
		// The installed runtime's own LICENSE.md is shown when it exists, otherwise the web copy.
		_license.Click += async (_, __) => await OpenAsync(
			_runtime.IsInstalled && File.Exists(_runtime.LicenseFile)
				? new Uri(_runtime.LicenseFile) : new Uri(LicenseUrl));
		_signIn.Click += async (_, __) => await SignInAsync();
		_check.Click += async (_, __) => await CheckSignInAsync();
		Children.Add(Row(_runtimeStatus, _download, _license));
		Children.Add(_progress);
		Children.Add(Row(_signInStatus, _signIn, _check));
		ShowRuntime();
		// Each time the panel is shown again, the sign-in state is checked afresh.
		AttachedToVisualTree += async (_, __) => await CheckSignInAsync();
		DetachedFromVisualTree += (_, __) => _working?.Cancel();
	}

	static StackPanel Row(TextBlock text, params Control[] buttons)
	{
		var panel = new StackPanel { Spacing = 4 };
		panel.Children.Add(text);
		var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		foreach (var button in buttons) buttonRow.Children.Add(button);
		panel.Children.Add(buttonRow);
		return panel;
	}

	void ShowRuntime()
	{
		if (_runtime.Platform is null)
		{
			_runtimeStatus.Text = "GitHub doesn't publish Copilot's runtime for this platform, so Copilot can't run here.";
			_download.IsVisible = _license.IsVisible = false;
		}
		else if (_runtime.IsInstalled)
		{
			_runtimeStatus.Text = "Copilot's runtime " + _runtime.Version + " is downloaded.";
			_download.IsVisible = false;
		}
		else _runtimeStatus.Text = "Copilot needs GitHub's Copilot runtime (about 110 MB), downloaded from GitHub. Downloading it means accepting GitHub's license for it.";
		// Both sign-in buttons need the runtime, so they stay disabled until it is installed.
		_signIn.IsEnabled = _check.IsEnabled = _runtime.IsInstalled;
	}

	async Task DownloadAsync()
	{
		_working?.Cancel();
		_working = new CancellationTokenSource();
		var token = _working.Token;
		_download.IsEnabled = false;
		_progress.IsVisible = true;
		_progress.IsIndeterminate = true;
		// Progress<T> posts its callback to the context it was created on, so these UI updates run
		// on the UI thread.
		var progress = new Progress<(long Done, long? Total)>(p =>
		{
			// Example: Done 52428800 with Total 115343360 sets the bar to about 0.45 and shows "50
			// of 110 MB"; a null or zero total leaves the bar indeterminate and shows only the
			// done figure.
			_progress.IsIndeterminate = p.Total is not > 0;
			if (p.Total is > 0) _progress.Value = (double)p.Done / p.Total.Value;
			_runtimeStatus.Text = $"Downloading Copilot's runtime from GitHub: {p.Done / 1048576:N0}{(p.Total is > 0 ? $" of {p.Total.Value / 1048576:N0}" : "")} MB…";
		});
		try
		{
			// Hashing and extraction run off the UI thread.
			await Task.Run(() => _runtime.InstallAsync(progress, token), token);
			ShowRuntime();
			await CheckSignInAsync();
		}
		catch (OperationCanceledException) { ShowRuntime(); }
		catch (Exception e) when (e is HttpRequestException or IOException
			or InvalidDataException or UnauthorizedAccessException or PlatformNotSupportedException)
		{ _runtimeStatus.Text = "The download failed: " + e.Message; }
		finally { _progress.IsVisible = false; _download.IsEnabled = true; }
	}

	async Task CheckSignInAsync()
	{
		if (!_runtime.IsInstalled)
		{
			_signInStatus.Text = "Sign-in comes after the download.";
			return;
		}
		_signInStatus.Text = "Checking the sign-in…";
		try
		{
			// The key is read on the UI thread, before the background work starts.
			var key = _key();
			var status = await Task.Run(async () =>
			{
				// Each check starts its own client, which is disposed once the status is read.
				await using var client = CopilotConnection.CreateClient(_runtime, key);
				await client.StartAsync();
				return await client.GetAuthStatusAsync();
			});
			_signInStatus.Text = SignInText(status.IsAuthenticated, status.Login, status.AuthType,
				!string.IsNullOrEmpty(key));
			_signIn.IsVisible = !status.IsAuthenticated;
			if (status.IsAuthenticated) _ready();
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{ _signInStatus.Text = "Couldn't check the sign-in: " + e.Message; }
	}

	internal static string SignInText(bool signedIn, string login, string authType, bool tokenGiven)
	{
		if (!signedIn)
			return tokenGiven
				? "GitHub didn't accept the token given. Check it has Copilot access, or clear it to sign in instead."
				: "Not signed in. Sign in with GitHub, or give a GitHub token below. A GitHub CLI (gh) sign-in is used when there is one.";
		// Example: a "gh-cli" sign-in reads "through the GitHub CLI (gh)" even when a token was
		// also given.
		var way = authType == "gh-cli" ? " through the GitHub CLI (gh)"
			: tokenGiven ? " with the token given" : "";
		return "Signed in to GitHub as " + login + way + ".";
	}

	/// <summary>A GitHub sign-in in the browser: Pinhoti opens GitHub's verification page, and the run ends when GitHub reports it has finished.</summary>
	async Task SignInAsync()
	{
		_working?.Cancel();
		// The whole browser flow has ten minutes. Expiry surfaces as OperationCanceledException
		// and is reported as stopped.
		_working = new CancellationTokenSource(TimeSpan.FromMinutes(10));
		var token = _working.Token;
		_signIn.IsEnabled = false;
		_signInStatus.Text = "Starting the sign-in…";
		try
		{
			// No token is passed, so an existing token doesn't take the place of the browser
			// sign-in.
			await using var client = CopilotConnection.CreateClient(_runtime, null);
			await client.StartAsync(token);
			var work = Path.Combine(CopilotConnection.Home, "work");
			Directory.CreateDirectory(work);
			// The login calls are reached through a session, which needs an existing working
			// folder.
			await using var session = await client.CreateSessionAsync(CopilotConnection.EmptySession(work), token);
			var login = session.Rpc.Accounts.Login;
			var begun = await login.BeginAsync(LoginProviderKind.GitHubDotCom, token);
			var step = begun.Step;
			// At most 50 steps. Each AdvanceAsync returns the next step, and unknown step kinds
			// simply advance again.
			for (int round = 0; round < 50 && !token.IsCancellationRequested; round++)
			{
				switch (step)
				{
					case AuthLoginStepOpenUrl url:
						_signInStatus.Text = "Approve Pinhoti in the browser page that opened. This finishes once you have.";
						await OpenAsync(new Uri(url.Url));
						break;
					case AuthLoginStepInputRequired:
						_signInStatus.Text = "GitHub asked for more than a github.com sign-in needs. Give a GitHub token instead.";
						// CancellationToken.None lets ending the flow go through whatever state
						// the flow's token is in.
						await login.CancelAsync(begun.FlowId, CancellationToken.None);
						return;
					case AuthLoginStepCompleted:
						// The re-check updates the status text and calls the ready callback.
						await CheckSignInAsync();
						return;
					case AuthLoginStepError error:
						_signInStatus.Text = "The sign-in didn't work: " + error.Message;
						return;
				}
				step = await login.AdvanceAsync(begun.FlowId, null, token);
			}
			// Reached after 50 rounds, or when the token is cancelled between rounds without
			// throwing.
			_signInStatus.Text = "The sign-in didn't finish. Try again.";
			await login.CancelAsync(begun.FlowId, CancellationToken.None);
		}
		catch (OperationCanceledException) { _signInStatus.Text = "The sign-in was stopped."; }
		catch (Exception e) { _signInStatus.Text = "The sign-in didn't work: " + e.Message; }
		finally { _signIn.IsEnabled = true; }
	}

	/// <summary>
	/// Does nothing when the panel isn't attached to a top-level window.
	/// </summary>
	async Task OpenAsync(Uri uri) => await (TopLevel.GetTopLevel(this)?.Launcher.LaunchUriAsync(uri) ?? Task.CompletedTask);
}
