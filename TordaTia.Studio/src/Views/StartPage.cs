/*
 * Builds a scrollable start page. Its command links run registered commands by id, and its
 * recent-folder and recent-file buttons pass their path to the open callbacks supplied by the
 * caller. The constructor lays out the page and then calls Refresh. Refresh hides links whose
 * command the registry cannot find and rebuilds both recent lists from the settings store, and it
 * can be called again later.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Core;
using TordaTia.Sdk;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TordaTia.Studio.Views;

/// <summary>
/// The document-well landing page: the "Start" heading with its command links, and the
/// recent-folders / recent-files lists. Each recent item is a button that opens it.
/// </summary>
sealed class StartPage : ScrollViewer
{
	/// <summary>
	/// Applies only to recent files; recent folders are listed without a limit.
	/// </summary>
	const int MaxRecentFiles = 8;

	private readonly ICommandRegistry _commands;
	private readonly SettingsStore _settings;
	private readonly Action<string> _openFolder;
	private readonly Action<string> _openFile;
	/// <summary>
	/// Each link is paired with its command id so Refresh can re-check availability; Link fills
	/// this during construction.
	/// </summary>
	private readonly List<(Button Button, string Id)> _links = [];
	private readonly StackPanel _recentFolders = new() { Spacing = 2 }, _recentFiles = new() { Spacing = 2 };

	public StartPage(ICommandRegistry commands, SettingsStore settings, Action<string> openFolder, Action<string> openFile)
	{
		_commands = commands;
		_settings = settings;
		_openFolder = openFolder;
		_openFile = openFile;

		var stack = new StackPanel { Margin = new Thickness(48, 40), Spacing = 6, MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };
		stack.Children.Add(ProductHeader.Create(new Thickness(0, 0, 0, 24)));
		stack.Children.Add(Heading("Start"));
		stack.Children.Add(Link("New Project…", "file.newProject"));
		stack.Children.Add(Link("Open Project Folder…", "file.openFolder"));
		stack.Children.Add(Link("Open File…", "file.open"));
		stack.Children.Add(Link("New File", "file.new"));
		stack.Children.Add(Link("Command Palette…", "view.commandPalette"));
		stack.Children.Add(Heading("Recent Folders", Product.Current.Folders));
		stack.Children.Add(_recentFolders);
		stack.Children.Add(Heading("Recent Files"));
		stack.Children.Add(_recentFiles);
		Content = stack;
		// The Recent Folders heading and its list are both shown only when the product's Folders
		// flag is set.
		_recentFolders.IsVisible = Product.Current.Folders;

		// Runs after every Link call, so _links is complete before visibility is evaluated.
		Refresh();
	}

	/// <summary>Re-evaluates each link's availability and refills the recents lists.</summary>
	public void Refresh()
	{
		foreach ((Button button, string id) in _links)
			button.IsVisible = _commands.Find(id) is not null;
		Fill(_recentFolders, _settings.Current.RecentWorkspaces.Where(Directory.Exists), "No recent folders.", _openFolder);
		// Take comes after the existence filter, so missing files do not use up any of the eight
		// slots.
		Fill(_recentFiles, _settings.Current.RecentFiles.Where(File.Exists).Take(MaxRecentFiles), "No recent files.", _openFile);
	}

	private static void Fill(StackPanel panel, IEnumerable<string> paths, string emptyText, Action<string> open)
	{
		// Clearing first makes repeated Refresh calls replace the list instead of appending to it.
		panel.Children.Clear();
		foreach (string path in paths)
		{
			// The first line trims a trailing separator before taking the last segment, so
			// "/work/demo/" shows "demo" instead of an empty name.
			var button = new Button
			{
				Content = new StackPanel
				{
					Children =
					{
						new TextBlock { Text = System.IO.Path.GetFileName(path.TrimEnd(System.IO.Path.DirectorySeparatorChar)) },
						new TextBlock { Text = path, FontSize = 11, Foreground = Brushes.Gray },
					},
				},
			};
			button.Classes.Add("link");
			button.Click += (_, _) => open(path);
			panel.Children.Add(button);
		}
		// When no path passes the filter, the dimmed empty text is shown instead.
		if (panel.Children.Count == 0)
			panel.Children.Add(new TextBlock { Text = emptyText, Opacity = 0.6 });
	}

	private static TextBlock Heading(string text, bool visible = true)
	{
		return new TextBlock { Text = text, FontSize = 16, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 16, 0, 4), IsVisible = visible };
	}

	/// <summary>
	/// The link is recorded in _links, so only links created this way have their visibility updated
	/// by Refresh.
	/// </summary>
	private Button Link(string text, string commandId)
	{
		var button = new Button { Content = text };
		button.Classes.Add("link");
		button.Click += async (_, _) => await _commands.ExecuteAsync(commandId);
		_links.Add((button, commandId));
		return button;
	}
}
