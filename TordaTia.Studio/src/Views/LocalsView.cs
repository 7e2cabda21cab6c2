/*
 * Shows two debugger panels built on a VariablesTree, which loads children with
 * DebugService.GetVariablesAsync. LocalsView lists the scopes of the selected frame, and WatchView
 * lists the results of the watch expressions kept in debug.Breakpoints. Both rebuild in
 * RefreshAsync when the frames change, and WatchView also does so when the watch list changes. A
 * version counter discards results from a refresh that a newer one has overtaken. Comparing
 * PauseCount with the last one seen tells the tree whether this is a new pause.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TordaTia.Studio.Services.Debugging;

namespace TordaTia.Studio.Views;

// Variables of the paused frame by scope: the first scope opened unless it is
// expensive, the rest folded. A variable can be added as a watch from the menu.
internal sealed class LocalsView : DockPanel
{
	private readonly DebugService _debug;
	private readonly VariablesTree _tree;
	private readonly TextBlock _message = DebugViews.Message();
	/// <summary>
	/// Holds the pause count from the last refresh that showed values; it is -1 until the first
	/// one.
	/// </summary>
	private int _lastPause = -1;
	/// <summary>
	/// Every refresh increments this; a refresh whose number is no longer current after its await
	/// leaves the tree untouched.
	/// </summary>
	private int _version;

	public LocalsView(DebugService debug, System.Action<string> addWatch)
	{
		_debug = debug;
		_tree = new VariablesTree(debug.GetVariablesAsync);

		var watch = new MenuItem { Header = "Add _Watch" };
		watch.Click += (_, _) =>
		{
			VariableNode? node = _tree.Selected;
			// Placeholder rows have no variable to watch. When the debugger supplies an
			// EvaluateName, it is used instead of the bare name.
			if (node is { IsPlaceholder: false })
				addWatch(node.Variable.EvaluateName ?? node.Variable.Name);
		};
		// Add Watch and a separator are put ahead of the tree's own menu items.
		_tree.ContextMenu!.Items.Insert(0, watch);
		_tree.ContextMenu.Items.Insert(1, new Separator());

		DockPanel.SetDock(_message, Avalonia.Controls.Dock.Top);
		Children.Add(_message);
		Children.Add(_tree);

		debug.FramesChanged += () => DebugViews.Run(RefreshAsync);
		DebugViews.Run(RefreshAsync);
	}

	private async System.Threading.Tasks.Task RefreshAsync()
	{
		int version = ++_version;
		if (!_debug.IsActive)
			_tree.ForgetValues();
		if (!_debug.IsPaused || _debug.Frames.Count == 0)
		{
			_tree.Clear();
			_message.Text = "Variables appear when the program is paused.";
			_message.IsVisible = true;
			return;
		}
		IReadOnlyList<DebugVariable> scopes = await _debug.GetScopesAsync();
		if (version != _version)
			return;

		bool pauseChanged = _debug.PauseCount != _lastPause;
		_lastPause = _debug.PauseCount;
		// Only the first scope starts expanded, and only if it is not marked expensive. The
		// message text is always set but is shown only when the scope list is empty.
		_tree.Show(scopes, pauseChanged, (scope, index) => index == 0 && !scope.IsExpensive);
		_message.IsVisible = scopes.Count == 0;
		_message.Text = "This frame has no variables to show.";
	}
}

// Watch expressions, evaluated in the paused frame; while the program is not
// paused only the expressions themselves are listed.
internal sealed class WatchView : DockPanel
{
	private readonly DebugService _debug;
	private readonly VariablesTree _tree;
	private readonly TextBox _input;
	private int _lastPause = -1;
	private int _version;

	public WatchView(DebugService debug)
	{
		_debug = debug;
		_input = new TextBox { PlaceholderText = "Add an expression to watch, then Enter", Margin = new Thickness(4) };
		_tree = new VariablesTree(debug.GetVariablesAsync);
		var delete = new MenuItem { Header = "_Delete Watch", InputGesture = new KeyGesture(Key.Delete) };
		delete.Click += (_, _) => RemoveSelected();
		_tree.ContextMenu!.Items.Add(new Separator());
		_tree.ContextMenu.Items.Add(delete);
		_tree.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Delete)
			{
				RemoveSelected();
				e.Handled = true;
			}
		};
		_input.KeyDown += (_, e) =>
		{
			if (e.Key != Key.Enter)
				return;
			debug.Breakpoints.AddWatch(_input.Text ?? "");
			_input.Text = "";
			e.Handled = true;
		};

		DockPanel.SetDock(_input, Avalonia.Controls.Dock.Top);
		Children.Add(_input);
		Children.Add(_tree);

		debug.FramesChanged += () => DebugViews.Run(RefreshAsync);
		debug.Breakpoints.WatchesChanged += () => DebugViews.Run(RefreshAsync);
		DebugViews.Run(RefreshAsync);
	}

	// Only a top-level watch (key "/" + name) is removed, never a variable
	// inside a watch's result
	private void RemoveSelected()
	{
		VariableNode? selected = _tree.Selected;
		// The key check stops a variable nested inside a watch result from being removed. The
		// Watches check skips rows that are not in the watch list.
		if (selected is not { IsPlaceholder: false }
			|| selected.Key != "/" + selected.Variable.Name
			|| !_debug.Breakpoints.Watches.Contains(selected.Variable.Name))
			return;
		_debug.Breakpoints.RemoveWatch(selected.Variable.Name);
	}

	private async System.Threading.Tasks.Task RefreshAsync()
	{
		int version = ++_version;
		// The list is read before any await, so a change made during evaluation raises
		// WatchesChanged and gets its own refresh.
		IReadOnlyList<string> watches = _debug.Breakpoints.Watches;
		if (!_debug.IsActive)
			_tree.ForgetValues();
		if (!_debug.IsPaused || _debug.Frames.Count == 0)
		{
			// nothing to evaluate in: the watch expressions themselves
			_tree.Show([.. watches.Select(e => new DebugVariable(e, "", null, 0, e))], false, null, false);
			return;
		}
		var values = new List<DebugVariable>();
		// Expressions are evaluated one after another; if another refresh starts in the meantime,
		// all of these values are dropped at the version check.
		foreach (string expression in watches)
			values.Add(await _debug.EvaluateAsync(expression, context: "watch"));
		if (version != _version)
			return;

		bool pauseChanged = _debug.PauseCount != _lastPause;
		_lastPause = _debug.PauseCount;
		_tree.Show(values, pauseChanged);
	}
}
