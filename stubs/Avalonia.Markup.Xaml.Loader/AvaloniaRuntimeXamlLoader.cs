// Stand-in for Avalonia.Markup.Xaml.Loader's AvaloniaRuntimeXamlLoader, which NuGet serves only for Avalonia 11.
// It loads the plain XAML a designer shows: elements of Avalonia's controls, attribute values read through the
// property type's own parsing (Parse, enums, numbers, brushes), attached properties (Grid.Row), property elements
// (Grid.ColumnDefinitions), names in a name scope, and children as content, child, items or panel children.
// Markup extensions, styles and resources are left out.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Media;

namespace Avalonia.Markup.Xaml;

public static class AvaloniaRuntimeXamlLoader
{
    private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
    private static readonly string[] Namespaces = ["Avalonia.Controls", "Avalonia.Controls.Shapes", "Avalonia.Controls.Primitives", "Avalonia.Controls.Documents"];

    public static object Load(string xaml)
    {
        var root = XDocument.Parse(xaml).Root ?? throw new XamlLoadException("The XAML has no root element.");
        var scope = new NameScope();
        var loaded = Create(root, scope);
        if (loaded is StyledElement element) NameScope.SetNameScope(element, scope);
        return loaded;
    }

    /// <summary>
    /// Types are found by local name alone among these namespaces of the controls assembly, and the
    /// element's XML namespace is ignored; Avalonia's loader maps each xmlns to CLR namespaces
    /// instead, so a control from another assembly, or one named through a using: or clr-namespace:
    /// prefix, can't be resolved here.
    /// </summary>
    private static Type TypeOf(string name) =>
        Namespaces.Select(n => typeof(Control).Assembly.GetType(n + "." + name)).FirstOrDefault(t => t is not null)
        ?? throw new XamlLoadException($"Unable to resolve type {name}.");

    private static object Create(XElement element, INameScope scope)
    {
        var type = TypeOf(element.Name.LocalName);
        var instance = Activator.CreateInstance(type) ?? throw new XamlLoadException($"{type.Name} can't be created.");
        foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
        {
            if (attribute.Name.Namespace != XNamespace.None && attribute.Name.NamespaceName != XamlNamespace) continue;
            if (attribute.Name.LocalName == "Name" && instance is StyledElement named)
            {
                named.Name = attribute.Value;
                scope.Register(attribute.Value, named);
                continue;
            }
            if (attribute.Name.NamespaceName == XamlNamespace) continue;
            // A value in braces such as {Binding Name} reaches Set as literal text, so a string or
            // object property gets the braces themselves and other types fail to convert, whereas
            // Avalonia's loader reads it as a markup extension.
            Set(instance, attribute.Name.LocalName, attribute.Value);
        }

        foreach (var child in element.Elements())
        {
            var dot = child.Name.LocalName.IndexOf('.');
            if (dot > 0)
            {
                // A property element: its text, or its children, are the property's value.
                var name = child.Name.LocalName[(dot + 1)..];
                if (!child.HasElements) Set(instance, child.Name.LocalName, child.Value);
                else if (instance.GetType().GetProperty(name)?.GetValue(instance) is System.Collections.IList list)
                    foreach (var item in child.Elements()) list.Add(Create(item, scope));
                else Set(instance, name, Create(child.Elements().First(), scope));
                continue;
            }
            AddChild(instance, Create(child, scope));
        }

        if (!element.HasElements && element.Value.Trim() is { Length: > 0 } text)
            AddChild(instance, text);
        return instance;
    }

    private static void AddChild(object parent, object child)
    {
        switch (parent)
        {
            case Panel panel when child is Control control: panel.Children.Add(control); break;
            case ContentControl content: content.Content = child; break;
            case Decorator decorator when child is Control control: decorator.Child = control; break;
            case ContentPresenter presenter: presenter.Content = child; break;
            case ItemsControl items: items.Items.Add(child); break;
            case TextBlock block when child is string text: block.Text = text; break;
            default: throw new XamlLoadException($"{parent.GetType().Name} can't hold {child.GetType().Name}.");
        }
    }

    /// <summary>A plain or attached property ("Grid.Row"), given text or an object.</summary>
    private static void Set(object target, string name, object value)
    {
        var dot = name.IndexOf('.');
        if (dot > 0 && target is AvaloniaObject avalonia)
        {
            var owner = TypeOf(name[..dot]);
            var field = owner.GetField(name[(dot + 1)..] + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            if (field?.GetValue(null) is not AvaloniaProperty property)
                throw new XamlLoadException($"Unable to resolve property {name}.");
            if (owner.IsInstanceOfType(target) || property.IsAttached)
                avalonia.SetValue(property, Convert(value, property.PropertyType));
            return;
        }
        var info = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new XamlLoadException($"Unable to resolve property {name} on {target.GetType().Name}.");
        if (info.CanWrite)
            info.SetValue(target, Convert(value, info.PropertyType));
        else if (info.GetValue(target) is System.Collections.IList list && Convert(value, info.PropertyType) is System.Collections.IEnumerable items)
            foreach (var item in items) list.Add(item);
    }

    private static object? Convert(object value, Type type)
    {
        if (value is not string text || type == typeof(string) || type == typeof(object)) return value;
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsEnum) return Enum.Parse(type, text, ignoreCase: true);
        if (typeof(IBrush).IsAssignableFrom(type)) return Brush.Parse(text);
        if (type == typeof(Color)) return Color.Parse(text);
        if (type == typeof(double) && text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return double.NaN;
        if (type.IsPrimitive || type == typeof(decimal)) return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        if (type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string)]) is { } parse) return parse.Invoke(null, [text]);
        if (type.GetConstructor([typeof(string)]) is { } constructor) return constructor.Invoke([text]);
        throw new XamlLoadException($"Unable to convert '{text}' to {type.Name}.");
    }
}
