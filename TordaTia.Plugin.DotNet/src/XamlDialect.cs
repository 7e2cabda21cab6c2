using System.Collections.Generic;
using TordaTia.Sdk;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// What separates WPF from Avalonia as far as the blueprint is concerned:
/// the namespace, the extension, the font, the chrome, the name attribute,
/// the event-handler argument types and the events offered.
/// </summary>
/// <param name="Extension">The extension of the markup file the dialect produces and reads.</param>
internal sealed record XamlDialect(string Id, string DisplayName, string Namespace, string Extension, DesignFont Font)
{
    /// <summary>The size the window frame adds around the surface: WPF's borders and title bar, nothing for Avalonia's client area.</summary>
    public required (double Width, double Height) Chrome { get; init; }
    /// <summary>The attribute that names an element: x:Name in WPF, Name in Avalonia.</summary>
    public required string NameAttribute { get; init; }
    /// <summary>Event-handler parameter types by a shared short name, each mapped to the dialect's full type name.</summary>
    public required IReadOnlyDictionary<string, string> Args { get; init; }
    /// <summary>The events the designer offers when adding a handler.</summary>
    public required (string Name, string Args)[] CommonEvents { get; init; }
    /// <summary>The namespaces a Visual Basic code behind imports.</summary>
    public IReadOnlyList<string> VisualBasicImports { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Each key in Args is a short name that CommonEvents refers to, so every event's second item
    /// needs a matching key here. SelectedDateChangedEventArgs maps to the same type as
    /// SelectionChangedEventArgs. Chrome is added around the surface, so a 400 by 300 surface gives
    /// a 416 by 339 window. Of the two dialects, only this one sets VisualBasicImports.
    /// </summary>
    public static XamlDialect Wpf { get; } = new("wpf", "WPF", "http://schemas.microsoft.com/winfx/2006/xaml/presentation", ".xaml", new DesignFont("Segoe UI", 9))
    {
        // The borders on the sides, the title bar on top.
        Chrome = (16, 39),
        NameAttribute = "x:Name",
        Args = new Dictionary<string, string>
        {
            ["RoutedEventArgs"] = "System.Windows.RoutedEventArgs",
            ["TextChangedEventArgs"] = "System.Windows.Controls.TextChangedEventArgs",
            ["SelectionChangedEventArgs"] = "System.Windows.Controls.SelectionChangedEventArgs",
            ["ValueChangedEventArgs"] = "System.Windows.RoutedPropertyChangedEventArgs<double>",
            ["SelectedItemChangedEventArgs"] = "System.Windows.RoutedPropertyChangedEventArgs<object>",
            ["MouseButtonEventArgs"] = "System.Windows.Input.MouseButtonEventArgs",
            ["MouseEventArgs"] = "System.Windows.Input.MouseEventArgs",
            ["KeyEventArgs"] = "System.Windows.Input.KeyEventArgs",
            ["SizeChangedEventArgs"] = "System.Windows.SizeChangedEventArgs",
            ["ClosingEventArgs"] = "System.ComponentModel.CancelEventArgs",
            ["EventArgs"] = "System.EventArgs",
            ["SelectedDateChangedEventArgs"] = "System.Windows.Controls.SelectionChangedEventArgs",
        },
        CommonEvents =
        [
            ("Loaded", "RoutedEventArgs"),
            ("Unloaded", "RoutedEventArgs"),
            ("SizeChanged", "SizeChangedEventArgs"),
            ("MouseDown", "MouseButtonEventArgs"),
            ("MouseUp", "MouseButtonEventArgs"),
            ("MouseEnter", "MouseEventArgs"),
            ("MouseLeave", "MouseEventArgs"),
            ("MouseMove", "MouseEventArgs"),
            ("KeyDown", "KeyEventArgs"),
            ("KeyUp", "KeyEventArgs"),
            ("GotFocus", "RoutedEventArgs"),
            ("LostFocus", "RoutedEventArgs"),
        ],
        VisualBasicImports = ["System", "System.Windows", "System.Windows.Controls", "System.Windows.Input", "System.Windows.Media"],
    };

    /// <summary>
    /// MouseUpEventArgs, TappedEventArgs and GotFocusEventArgs exist only in this dialect's Args.
    /// They serve the released-pointer, tap and focus events below, and the WPF table has no such
    /// keys. Pressed and released pointers take separate argument types here, where WPF uses
    /// MouseButtonEventArgs for both. Chrome is zero, so the window size equals the surface size.
    /// VisualBasicImports keeps its empty default.
    /// </summary>
    public static XamlDialect Avalonia { get; } = new("avalonia", "Avalonia", "https://github.com/avaloniaui", ".axaml", new DesignFont("Segoe UI", 10.5))
    {
        // The client area: the frame is drawn by the host.
        Chrome = (0, 0),
        NameAttribute = "Name",
        Args = new Dictionary<string, string>
        {
            ["RoutedEventArgs"] = "Avalonia.Interactivity.RoutedEventArgs",
            ["TextChangedEventArgs"] = "Avalonia.Controls.TextChangedEventArgs",
            ["SelectionChangedEventArgs"] = "Avalonia.Controls.SelectionChangedEventArgs",
            ["ValueChangedEventArgs"] = "Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs",
            ["SelectedItemChangedEventArgs"] = "Avalonia.Controls.SelectionChangedEventArgs",
            ["MouseButtonEventArgs"] = "Avalonia.Input.PointerPressedEventArgs",
            ["MouseUpEventArgs"] = "Avalonia.Input.PointerReleasedEventArgs",
            ["MouseEventArgs"] = "Avalonia.Input.PointerEventArgs",
            ["TappedEventArgs"] = "Avalonia.Input.TappedEventArgs",
            ["KeyEventArgs"] = "Avalonia.Input.KeyEventArgs",
            ["SizeChangedEventArgs"] = "Avalonia.Controls.SizeChangedEventArgs",
            ["ClosingEventArgs"] = "Avalonia.Controls.WindowClosingEventArgs",
            ["EventArgs"] = "System.EventArgs",
            ["GotFocusEventArgs"] = "Avalonia.Input.GotFocusEventArgs",
            ["SelectedDateChangedEventArgs"] = "Avalonia.Controls.SelectionChangedEventArgs",
        },
        CommonEvents =
        [
            ("Loaded", "RoutedEventArgs"),
            ("Unloaded", "RoutedEventArgs"),
            ("SizeChanged", "SizeChangedEventArgs"),
            ("PointerPressed", "MouseButtonEventArgs"),
            ("PointerReleased", "MouseUpEventArgs"),
            ("PointerEntered", "MouseEventArgs"),
            ("PointerExited", "MouseEventArgs"),
            ("PointerMoved", "MouseEventArgs"),
            ("Tapped", "TappedEventArgs"),
            ("DoubleTapped", "TappedEventArgs"),
            ("KeyDown", "KeyEventArgs"),
            ("KeyUp", "KeyEventArgs"),
            ("GotFocus", "GotFocusEventArgs"),
            ("LostFocus", "RoutedEventArgs"),
        ],
    };
}
