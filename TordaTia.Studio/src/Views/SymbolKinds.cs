using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TordaTia.Studio.Views;

/// <summary>
/// The outline / rename-preview / symbol-search pane icons (LSP SymbolKind codes):
/// a small letter badge colour-keyed by kind.
/// </summary>
static class SymbolKinds
{
	/// <summary>
	/// Six shared brushes group the kinds by colour, and every badge reuses them. Letter case
	/// separates kinds that share a letter: C/c are class and constant, E/e are enum and enum
	/// member, V/v are variable and event. Unmatched codes, such as 1, fall back to a dot in the
	/// grey brush.
	/// </summary>
	private static readonly IBrush Callable = new SolidColorBrush(Color.Parse("#7E57C2")), Data = new SolidColorBrush(Color.Parse("#0288D1")),
		Type = new SolidColorBrush(Color.Parse("#E07A00")), Member = new SolidColorBrush(Color.Parse("#558B2F")),
		Enumeration = new SolidColorBrush(Color.Parse("#C62828")), Other = new SolidColorBrush(Color.Parse("#78909C"));

	/// <summary>The badge letter and its colour for the LSP SymbolKind code.</summary>
	public static (string Letter, IBrush Color) For(int kind) => kind switch
	{
		2 or 3 or 4 => ("N", Other),                       /* module/namespace/package */
		5 => ("C", Type),                                  /* class */
		6 or 9 or 12 => ("M", Callable),                   /* method, constructor, function */
		7 => ("P", Member),                                /* property */
		8 => ("F", Data),                                  /* field */
		10 => ("E", Enumeration),                          /* enum */
		11 => ("I", Type),                                 /* interface */
		13 => ("V", Data),                                 /* variable */
		14 => ("c", Data),                                 /* constant */
		22 => ("e", Enumeration),                          /* enumMember */
		23 => ("S", Type),                                 /* struct */
		24 => ("v", Member),                               /* event */
		25 => ("O", Callable),                             /* operator */
		26 => ("T", Type),                                 /* typeParameter */
		_ => ("·", Other),
	};

	/// <summary>The badge element itself (wrapped by <see cref="Label"/> for list rows).</summary>
	public static Control Badge(int kind)
	{
		(string letter, IBrush color) = For(kind);
		// The fixed 16×16 size keeps names aligned across rows whatever the letter's width.
		return new Border
		{
			Width = 16, Height = 16, Background = color, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Center,
			Child = new TextBlock { Text = letter, FontSize = 10, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
		};
	}

	/// <summary>A list row: the badge, the symbol name, and its optional detail.</summary>
	public static Control Label(int kind, string name, string? detail = null)
	{
		var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
		panel.Children.Add(Badge(kind));
		panel.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
		// A null, empty or whitespace detail adds no element, so no trailing spacing gap appears.
		if (!string.IsNullOrWhiteSpace(detail))
			panel.Children.Add(new TextBlock { Text = detail, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center });
		return panel;
	}
}
