/*
 * Runs a debugger console. Enter sends the trimmed input to DebugService.EvaluateAsync when the
 * program is paused, and the read-only log above collects each expression with its result. Entered
 * expressions go into a history that Up and Down step through. _historyIndex is shared by the key
 * handler and EvaluateAsync.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Studio.Services;
using TordaTia.Studio.Services.Debugging;

namespace TordaTia.Studio.Views;

/// <summary>The immediate console: evaluate an expression in the paused frame; Up/Down recall previous ones.</summary>
internal sealed class ImmediateView : DockPanel
{
	private readonly DebugService _debug;
	private readonly TextBox _log;
	private readonly TextBox _input;
	private readonly List<string> _history;
	/// <summary>
	/// A value equal to _history.Count means the position is past the newest entry, which shows as
	/// a blank input.
	/// </summary>
	private int _historyIndex;

	public ImmediateView(DebugService debug)
	{
		_log = new TextBox
		{
			IsReadOnly = true,
			AcceptsReturn = true,
			TextWrapping = TextWrapping.Wrap,
			FontFamily = EditorDocument.EditorFont,
			FontSize = 12,
			BorderThickness = new Thickness(0),
		};
		_input = new TextBox
		{
			PlaceholderText = "Evaluate in the paused frame, then Enter (Up/Down: history)",
			Margin = new Thickness(4),
			FontFamily = EditorDocument.EditorFont,
		};
		_history = new List<string>();
		_debug = debug;

		var clear = new Button { Content = "Clear", Margin = new Thickness(0, 4, 4, 4), VerticalAlignment = VerticalAlignment.Center };
		clear.Click += (_, _) => _log.Text = "";
		var inputRow = new DockPanel();
		DockPanel.SetDock(clear, Avalonia.Controls.Dock.Right);
		inputRow.Children.Add(clear);
		inputRow.Children.Add(_input);

		DockPanel.SetDock(inputRow, Avalonia.Controls.Dock.Bottom);
		Children.Add(inputRow);
		Children.Add(_log);

		_input.KeyDown += (_, e) =>
		{
			switch (e.Key)
			{
				case Key.Enter:
					DebugViews.Run(EvaluateAsync);
					e.Handled = true;
					break;
				// With history [a, b] and the index at 2, Up shows b, then a, then stays on a;
				// Down goes back to b, then to a blank input.
				case Key.Up when _history.Count > 0:
					_historyIndex = Math.Max(0, _historyIndex - 1);
					_input.Text = _history[_historyIndex];
					_input.CaretIndex = _input.Text.Length;
					e.Handled = true;
					break;
				case Key.Down when _history.Count > 0:
					_historyIndex = Math.Min(_history.Count, _historyIndex + 1);
					_input.Text = _historyIndex < _history.Count ? _history[_historyIndex] : "";
					_input.CaretIndex = _input.Text.Length;
					e.Handled = true;
					break;
			}
		};
	}

	private async System.Threading.Tasks.Task EvaluateAsync()
	{
		string expression = (_input.Text ?? "").Trim();
		if (expression.Length == 0)
			return;
		// Remove then Add moves a repeated expression to the end, so the history holds no
		// duplicates. Setting the index to Count makes the next Up recall this expression.
		_history.Remove(expression);
		_history.Add(expression);
		_historyIndex = _history.Count;
		_input.Text = "";
		string output;
		if (!_debug.IsPaused)
			output = _debug.IsActive ? "(the program is running: pause it first, F6)" : "(not debugging: start with F5 and pause)";
		else
		{
			DebugVariable value = await _debug.EvaluateAsync(expression, context: "repl");
			// The type is added in parentheses only when the result is not an error and names a
			// type.
			output = value.Type is { Length: > 0 } && !value.IsError ? value.Value + "   (" + value.Type + ")" : value.Value;
		}
		// A newline goes before an entry only once the log already has text, so the log never
		// starts with a blank line.
		_log.Text += (_log.Text?.Length > 0 ? "\n" : "") + "> " + expression + "\n" + output;
		_log.CaretIndex = _log.Text.Length;
	}
}
