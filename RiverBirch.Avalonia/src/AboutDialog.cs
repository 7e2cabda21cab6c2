using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace RiverBirch.Avalonia;

/// What the About box shows of an app: its name, tagline and logo (an avares:// address), with lines of
/// details (version, plugins) and ways to reach its makers
public sealed record AboutInfo(string Name, string Tagline, string Logo)
{
    public IReadOnlyList<string> Details { get; init; } = [];

    public IReadOnlyList<string> Contacts { get; init; } = [];
}

/// The About box: logo, name and tagline, the details and contacts, the license when there is one, and a
/// note when this is a development build
public static class AboutDialog
{
    public static async Task ShowAsync(Window owner, AboutInfo about, string? license, bool isDevelopment)
    {
        var dialog = Dialogs.NewDialog(owner, "About " + about.Name);
        var body = new StackPanel { Spacing = 6 };
        body.Children.Add(new Image { Source = new Bitmap(AssetLoader.Open(new Uri(about.Logo))), Width = 64, Height = 64,
            HorizontalAlignment = HorizontalAlignment.Left });
        body.Children.Add(new TextBlock { Text = about.Tagline, TextWrapping = TextWrapping.Wrap });
        if (isDevelopment)
        {
            body.Children.Add(new TextBlock { Text = "Development build", FontStyle = FontStyle.Italic });
        }

        foreach (var line in about.Details)
        {
            body.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
        }

        foreach (var line in about.Contacts)
        {
            body.Children.Add(new SelectableTextBlock { Text = line });
        }

        if (!string.IsNullOrEmpty(license))
        {
            body.Children.Add(new TextBox { Text = license, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 200 });
        }

        var ok = Dialogs.Button("OK", accent: true);
        ok.IsDefault = true;
        ok.IsCancel = true;
        ok.Click += (_, _) => dialog.Close();
        var layout = Dialogs.Layout(about.Name, body, ok, new Button { IsVisible = false });
        dialog.Content = layout;
        await dialog.ShowDialog(owner);
    }
}
