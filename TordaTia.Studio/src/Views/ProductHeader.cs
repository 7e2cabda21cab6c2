using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using TordaTia.Core;

namespace TordaTia.Studio.Views;

/// <summary>
/// The shared product header — logo + wordmark with a tagline beneath.
/// Colours are left to the theme so it adapts to light and dark.
/// </summary>
internal static class ProductHeader
{
    public static string Name => Product.Current.Name;

    public static string Tagline => Product.Current.Tagline;

    /// <summary>
    /// Builds new controls on every call, since an Avalonia control can have only one parent. Name
    /// and tagline are read once here.
    /// </summary>
    public static StackPanel Create(Thickness margin = default)
    {
        var column = new StackPanel { Margin = margin, Spacing = 6 };

        column.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children =
            {
                LogoImage(44),
                new TextBlock
                {
                    Text = Name,
                    FontSize = 34,
                    FontWeight = FontWeight.Light,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        });

        // Opacity dims the tagline without fixing a colour, so it keeps the theme's foreground in
        // light and dark.
        column.Children.Add(new TextBlock
        {
            Text = Tagline,
            FontSize = 15,
            Opacity = 0.7,
        });

        return column;
    }

    /// <summary>
    /// The square product logo at the given <paramref name="size"/>, interpolated with
    /// high quality because the source bitmap is downscaled.
    /// </summary>
    private static Image LogoImage(double size)
    {
        // Logo() opens and decodes a fresh bitmap on every call.
        var image = new Image
        {
            Source = Logo(),
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Set on the Image rather than the bitmap, so the mode applies only where this control
        // draws the logo.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    /// <summary>The product logo bitmap.</summary>
    public static Bitmap Logo() => new(AssetLoader.Open(new Uri(Product.Current.Logo)));
}
