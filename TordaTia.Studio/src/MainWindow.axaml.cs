using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using TordaTia.Core;

namespace TordaTia.Studio;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent(true);

        // When running as Studio, keep the XAML title and icon.
        if (Product.Current == Product.Studio)
        {
            return;
        }

        Title = Product.Current.Name;
        // Product.Current.Icon must be an openable asset URI; otherwise the window constructor
        // throws.
        Icon = new WindowIcon(AssetLoader.Open(new Uri(Product.Current.Icon)));
    }
}
