using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;

namespace TordaTia.Studio.Views;

/// <summary>
/// The call stack of the paused thread: the top frame is the current one, the
/// rest are its callers; clicking one selects it (DebugService.SelectFrameAsync).
/// </summary>
internal sealed class CallStackView : DockPanel
{
	private readonly DebugService _debug;
	private readonly ListBox _list = new ListBox();
	private readonly TextBlock _message = DebugViews.Message();
	/// <summary>
	/// Set while Update rewrites the list, so the SelectionChanged that this raises is not sent
	/// back to SelectFrameAsync as a user click.
	/// </summary>
	private bool _updating;

	public CallStackView(DebugService debug)
	{
		_debug = debug;

		DockPanel.SetDock(_message, Avalonia.Controls.Dock.Top);
		Children.Add(_message);
		Children.Add(_list);

		// Items are (frame, position) pairs so a row can tell it is the top frame (position 0)
		// without looking at the list.
		_list.ItemTemplate = new FuncDataTemplate<(DebugFrame Frame, int Index)>(
			(item, _) => Row(item.Frame, item.Index));
		_list.SelectionChanged += async (_, _) =>
		{
			if (!_updating && _list.SelectedIndex >= 0)
				await _debug.SelectFrameAsync(_list.SelectedIndex);
		};
		debug.FramesChanged += Update;
		Update();
	}

	private void Update()
	{
		_updating = true;
		try
		{
			IReadOnlyList<DebugFrame> frames = _debug.Frames;
			_list.ItemsSource = frames.Select((f, i) => (f, i)).ToList();
			// -1 clears the selection on an empty stack. Otherwise the service's selected frame is
			// shown, which may not be the top one.
			_list.SelectedIndex = frames.Count > 0 ? _debug.SelectedFrame : -1;
			_message.Text = _debug.IsActive
				? "The call stack appears when the program is paused."
				: "The call stack appears while debugging, when the program is paused (F5 to start).";
			// Shown only on an empty stack. The wording depends only on whether a session is
			// active.
			_message.IsVisible = frames.Count == 0;
		}
		finally
		{
			_updating = false;
		}
	}

	// An arrow next to the top frame, the frame name, and where it is
	// ("file, line"), dimmer for subtle frames and those with no source path
	private static Control Row(DebugFrame frame, int index)
	{
		var name = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
		name.Inlines.Add(new Run(frame.Name) { FontFamily = EditorDocument.EditorFont });
		string? location = frame.Path is not null ? $"{System.IO.Path.GetFileName(frame.Path)}, line {frame.Line}"
			: frame.SourceName is not null ? frame.SourceName + " (no source)"
			: null;
		if (location is not null)
			name.Inlines.Add(new Run("   " + location) { Foreground = Brushes.Gray });
		if (frame.IsSubtle || frame.Path is null)
			name.Opacity = 0.6;
		// The tooltip falls back from the full path to the source name to the frame name.
		ToolTip.SetTip(name, frame.Path ?? frame.SourceName ?? frame.Name);

		var row = new StackPanel { Orientation = Orientation.Horizontal };
		// the arrow only on the top frame, a blank of the same size
		// keeps the names aligned
		Control arrow = index == 0 ? MenuIcons.For("current-frame") : MenuIcons.Blank();
		arrow.Margin = new Thickness(0, 0, 4, 0);
		row.Children.Add(arrow);
		row.Children.Add(name);
		return row;
	}
}
