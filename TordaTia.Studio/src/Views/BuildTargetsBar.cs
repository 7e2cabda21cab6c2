using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using TordaTia.Studio.Services;

namespace TordaTia.Studio.Views;

/// <summary>The configuration, startup-project and target-framework pickers for Build and Run.
/// <see cref="BuildTargets"/> owns the state; each picker shows only when it has something to
/// choose between.</summary>
internal sealed class BuildTargetsBar : StackPanel
{
    private const string Automatic = "Automatic (active file)";

    private readonly BuildTargets _targets;
    private readonly ComboBox _configuration = new() { MinWidth = 110, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _startup = new() { MinWidth = 170, MaxWidth = 280, VerticalAlignment = VerticalAlignment.Center };
    private readonly ComboBox _framework = new() { MinWidth = 150, VerticalAlignment = VerticalAlignment.Center };
    // Set while we update the pickers from the model, so that is not mistaken for the user choosing.
    private bool _updating;

    public BuildTargetsBar(BuildTargets targets)
    {
        _targets = targets;
        Orientation = Orientation.Horizontal;
        Spacing = 4;
        Margin = new Avalonia.Thickness(6, 0, 0, 0);
        ToolTip.SetTip(_configuration, "Configuration used by Build and Run");
        ToolTip.SetTip(_startup, "Startup project: what Run starts");
        Children.Add(_configuration);
        ToolTip.SetTip(_framework, "Target framework: the platform Build and Run build the startup project for");
        Children.Add(_startup);
        Children.Add(_framework);
        _configuration.SelectionChanged += delegate
        {
            // Assigning ItemsSource or SelectedItem in Update raises SelectionChanged. Without the
            // _updating check, that would be pushed back into the model as a user choice and could
            // re-enter Update through Changed.
            if (!_updating && _configuration.SelectedItem is string value) _targets.SetConfiguration(value);
        };
        _startup.SelectionChanged += delegate
        {
            // A null tag is the Automatic entry, so passing null returns Run to the active-file
            // heuristic.
            if (!_updating && _startup.SelectedItem is ComboBoxItem item) _targets.SetStartupProject(item.Tag as string);
        };
        _framework.SelectionChanged += delegate
        {
            if (!_updating && _framework.SelectedItem is string value) _targets.SetTargetFramework(value);
        };
        targets.Changed += Update;
        Update();
    }

    private void Update()
    {
        _updating = true;
        // The finally clears _updating even if a step throws; otherwise the pickers would stop
        // forwarding real choices.
        try
        {
            _configuration.ItemsSource = _targets.Configurations.ToList();
            _configuration.SelectedItem = _targets.Configuration;
            _configuration.IsVisible = _targets.Configurations.Count > 0;

            // Automatic first: it is the default and the escape back to the
            // active-file heuristic once a project has been pinned.
            var items = new List<ComboBoxItem> { new() { Content = Automatic, Tag = null } };
            items.AddRange(_targets.RunnableProjects.Select(p => new ComboBoxItem { Content = p.Name, Tag = p.Path }));
            _startup.ItemsSource = items;
            // Falls back to Automatic when no listed project is the startup one.
            _startup.SelectedItem = items.FirstOrDefault(i => _targets.IsStartupProject(i.Tag as string)) ?? items[0];
            // With no runnable projects, the startup picker is hidden.
            _startup.IsVisible = _targets.RunnableProjects.Count > 0;

            _framework.ItemsSource = _targets.TargetFrameworks.ToList();
            _framework.SelectedItem = _targets.TargetFramework;
            // One framework leaves nothing to pick, so this picker needs at least two. The
            // configuration picker shows even with one.
            _framework.IsVisible = _targets.TargetFrameworks.Count > 1;
        }
        finally { _updating = false; }
    }
}
