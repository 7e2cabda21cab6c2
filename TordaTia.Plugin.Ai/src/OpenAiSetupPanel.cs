/*
 * Builds a small form that edits an AgentSetup's Provider and Endpoint through a provider
 * drop-down and an address box. The constructor resolves setup.Provider through
 * OpenAiProvider.Find before selecting it in the list. Picking a provider clears the endpoint,
 * refreshes the hint text and calls setup.Ready. Address edits are committed only when the box
 * loses focus. Show reads the current provider each time it runs, so the placeholder and note
 * follow the selection.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using TordaTia.Sdk;

namespace TordaTia.Plugin.Ai;

/// <summary>The setup form shown for an OpenAI-compatible server: which product, where it's listening, and a key if it wants one — nothing else.</summary>
internal sealed class OpenAiSetupPanel : StackPanel
{
    private readonly AgentSetup _setup;
    private readonly ComboBox _provider;
    private readonly TextBox _address;
    private readonly TextBlock _note;

    public OpenAiSetupPanel(AgentSetup setup)
    {
        _setup = setup;
        Spacing = 6;

        OpenAiProvider current = OpenAiProvider.Find(setup.Provider);
        // Writes back the resolved provider's id, so setup.Provider and the selected index agree.
        setup.Provider = current.Id;

        _provider = new ComboBox { ItemsSource = OpenAiProvider.All.Select(p => p.Name).ToList(), HorizontalAlignment = HorizontalAlignment.Left };
        _provider.SelectedIndex = OpenAiProvider.All.ToList().IndexOf(current);
        _address = new TextBox { Text = setup.Endpoint };
        _note = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.75, MaxWidth = 380 };

        _provider.SelectionChanged += (_, _) =>
        {
            // SelectedIndex can be -1 when nothing is selected; Math.Max falls back to the first
            // provider.
            setup.Provider = OpenAiProvider.All[Math.Max(0, _provider.SelectedIndex)].Id;
            _address.Text = setup.Endpoint = null; // a fresh provider: start from its defaults, not the previous one's address
            Show();
            setup.Ready();
        };
        _address.LostFocus += (_, _) =>
        {
            // Blank or whitespace text is stored as null, the same state a provider change leaves
            // behind. Comparing before assigning skips Ready when only surrounding spaces were
            // added.
            string? address = string.IsNullOrWhiteSpace(_address.Text) ? null : _address.Text.Trim();
            if (address == setup.Endpoint) return;
            setup.Endpoint = address;
            setup.Ready();
        };

        Children.Add(Row("_Provider:", _provider));
        Children.Add(Row("Add_ress:", _address));
        Children.Add(_note);
        Show();
    }

    internal ComboBox ProviderBox => _provider;
    internal TextBox AddressBox => _address;

    /// <summary>
    /// Uses a fixed 70-wide caption column beside a stretching control column. The label's Target
    /// lets its underscore access key move focus to the control.
    /// </summary>
    private static Grid Row(string label, Control control)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("70,*"), ColumnSpacing = 8 };
        var caption = new Label { Content = label, Target = control, VerticalAlignment = VerticalAlignment.Center, Padding = new Avalonia.Thickness(0) };
        Grid.SetColumn(control, 1);
        grid.Children.Add(caption);
        grid.Children.Add(control);
        return grid;
    }

    private void Show()
    {
        OpenAiProvider product = OpenAiProvider.Find(_setup.Provider);
        // Providers without a default endpoint get a generic URL pattern, or an Azure-shaped one
        // for the "azure" id.
        _address.PlaceholderText = product.Endpoint ?? (product.Id == "azure" ? "https://<resource>.openai.azure.com/openai/v1/" : "https://…/v1");
        // Providers that don't need a key get an extra sentence appended to their note.
        _note.Text = product.Note + (product.NeedsKey ? "" : " A key is optional.");
    }
}
