namespace TordaTia.Sdk;

/// <summary>
/// Defines the abstract base record for all typed design document values.
/// Each derived record carries a human-readable Source string for diagnostic tracing.
/// </summary>
public abstract partial record DesignValue
{
    // Source (optional, for diagnostic tracing) is declared in KotlinUiSpec.cs.
}

/// <summary>
/// Represents a plain text value.
/// </summary>
public sealed record DesignText : DesignValue
{
    public DesignText(string Value) => text = Value;
    
    readonly string text;
    /// <summary>Gets the text string value.</summary>
    public string Value
    {
        get => text;
        init=>text=value;
    }

    /// <summary>
    /// These are not positional records, so the compiler generates no Deconstruct. Each explicit
    /// one enables positional patterns such as is DesignText(var s), in constructor parameter
    /// order.
    /// </summary>
    public void Deconstruct(out string Value) => Value = this.Value;
}

/// <summary>
/// Represents a numeric value.
/// </summary>
public sealed record DesignNumber : DesignValue
{
    /// <summary>
    /// Equality goes through double.Equals, so two NaN values with the same Source compare equal,
    /// and 0.0 equals -0.0.
    /// </summary>
    public DesignNumber(double Value) => number = Value;
    
    readonly double number;
    /// <summary>Gets the stored double-precision value.</summary>
    public double Value
    {
        get => number;
        init=>number=value;
    }

    public void Deconstruct(out double Value) => Value = this.Value;
}

/// <summary>
/// Represents a boolean value.
/// </summary>
public sealed record DesignBool : DesignValue
{
    public DesignBool(bool Value) => flag = Value;
    
    readonly bool flag;
    /// <summary>Gets the boolean state of the design value.</summary>
    public bool Value
    {
        get => flag;
        init=>flag=value;
    }

    public void Deconstruct(out bool Value) => Value = this.Value;
}

/// <summary>
/// Represents an enumeration value by the name of its member.
/// </summary>
public sealed record DesignEnum : DesignValue
{
    /// <summary>
    /// Member names compare ordinally and case-sensitively, so "Left" and "left" are different
    /// values.
    /// </summary>
    public DesignEnum(string Value) => memberName = Value;
    
    readonly string memberName;
    /// <summary>Gets the string literal name of the active member of the enumerator.</summary>
    public string Value
    {
        get => memberName;
        init=>memberName=value;
    }

    public void Deconstruct(out string Value) => Value = this.Value;
}

/// <summary>
/// Represents a color, broken down into its ARGB components.
/// </summary>
public sealed record DesignColor : DesignValue
{
    /// <summary>
    /// Alpha comes first, matching ARGB order, and Deconstruct returns the channels in the same
    /// order. Name takes part in equality, so (255, 0, 0, 0, "Black") and (255, 0, 0, 0, null) are
    /// not equal.
    /// </summary>
    public DesignColor(byte A, byte R, byte G, byte B, string? Name = null)
    {
        alpha=A;
        red=R;
        green=G;
        blue=B;
        name=Name;
    }
    
    readonly byte alpha;
    /// <summary>Gets the color channel value.</summary>
    public byte A
    {
        get => alpha;
        init=>alpha=value;
    }
    
    readonly byte red;
    /// <summary>Gets the color channel value.</summary>
    public byte R
    {
        get => red;
        init=>red=value;
    }
    
    readonly byte green;
    /// <summary>Gets the color channel value.</summary>
    public byte G
    {
        get => green;
        init=>green=value;
    }
    
    readonly byte blue;
    /// <summary>Gets the color channel value.</summary>
    public byte B
    {
        get => blue;
        init=>blue=value;
    }
    
    readonly string? name;
    /// <summary>Gets the optional user-facing identifier label.</summary>
    public string? Name
    {
        get => name;
        init=>name=value;
    }

    public void Deconstruct(out byte A, out byte R, out byte G, out byte B, out string? Name)
    {
        A = this.A;
        R = this.R;
        G = this.G;
        B = this.B;
        Name = this.Name;
    }
}

/// <summary>
/// Represents a font description.
/// </summary>
public sealed record DesignFont : DesignValue
{
    /// <summary>
    /// Only Family and Size are required. The three style flags default to false, and Deconstruct
    /// returns all five in this order.
    /// </summary>
    public DesignFont(string Family, double Size, bool Bold = false, bool Italic = false, bool Underline = false)
    {
        family=Family;
        size=Size;
        bold=Bold;
        italic=Italic;
        underline=Underline;
    }
    
    readonly string family;
    /// <summary>Gets the font family name.</summary>
    public string Family
    {
        get => family;
        init=>family=value;
    }
    
    readonly double size;
    /// <summary>Gets the font size.</summary>
    public double Size
    {
        get => size;
        init=>size=value;
    }
    
    readonly bool bold;
    /// <summary>Gets a value indicating if a bold weight is requested.</summary>
    public bool Bold
    {
        get => bold;
        init=>bold=value;
    }
    
    readonly bool italic;
    /// <summary>Gets a value indicating if an italic style is requested.</summary>
    public bool Italic
    {
        get => italic;
        init=>italic=value;
    }
    
    readonly bool underline;
    /// <summary>Gets a value indicating if underline decoration is requested.</summary>
    public bool Underline
    {
        get => underline;
        init=>underline=value;
    }

    public void Deconstruct(out string Family, out double Size, out bool Bold, out bool Italic, out bool Underline)
    {
        Family = this.Family;
        Size = this.Size;
        Bold = this.Bold;
        Italic = this.Italic;
        Underline = this.Underline;
    }
}

/// <summary>
/// Represents a point, decomposed into X and Y coordinates.
/// </summary>
public sealed record DesignPoint : DesignValue
{
    public DesignPoint(double X, double Y)
    {
        x=X;
        y=Y;
    }
    
    readonly double x;
    /// <summary>Gets the horizontal axis coordinate value.</summary>
    public double X
    {
        get => x;
        init=>x=value;
    }
    
    readonly double y;
    /// <summary>Gets the vertical axis coordinate value.</summary>
    public double Y
    {
        get => y;
        init=>y=value;
    }

    public void Deconstruct(out double X, out double Y)
    {
        X = this.X;
        Y = this.Y;
    }
}

/// <summary>
/// Represents a size, made of a width and a height.
/// </summary>
public sealed record DesignSize : DesignValue
{
    public DesignSize(double Width, double Height)
    {
        width=Width;
        height=Height;
    }
    
    readonly double width;
    /// <summary>Gets the width.</summary>
    public double Width
    {
        get => width;
        init=>width=value;
    }
    
    readonly double height;
    /// <summary>Gets the height.</summary>
    public double Height
    {
        get => height;
        init=>height=value;
    }

    public void Deconstruct(out double Width, out double Height)
    {
        Width = this.Width;
        Height = this.Height;
    }
}

/// <summary>
/// Represents spacing on the four sides of an element.
/// </summary>
public sealed record DesignSpacing : DesignValue
{
    /// <summary>
    /// The order is left, top, right, bottom, the same as Avalonia's Thickness constructor, and
    /// Deconstruct keeps it. For example, (4, 8, 4, 8) gives 4 on the horizontal sides and 8 on the
    /// vertical ones.
    /// </summary>
    public DesignSpacing(double Left, double Top, double Right, double Bottom)
    {
        left=Left;
        top=Top;
        right=Right;
        bottom=Bottom;
    }
    
    readonly double left;
    /// <summary>Gets the value of the Left directional factor.</summary>
    public double Left
    {
        get => left;
        init=>left=value;
    }
    
    readonly double top;
    /// <summary>Gets the value of the Top directional factor.</summary>
    public double Top
    {
        get => top;
        init=>top=value;
    }
    
    readonly double right;
    /// <summary>Gets the value of the Right directional factor.</summary>
    public double Right
    {
        get => right;
        init=>right=value;
    }
    
    readonly double bottom;
    /// <summary>Gets the value of the Bottom directional factor.</summary>
    public double Bottom
    {
        get => bottom;
        init=>bottom=value;
    }

    public void Deconstruct(out double Left, out double Top, out double Right, out double Bottom)
    {
        Left = this.Left;
        Top = this.Top;
        Right = this.Right;
        Bottom = this.Bottom;
    }
}

/// <summary>
/// Represents a reference to another element in the design document, by its ID.
/// </summary>
public sealed record DesignReference : DesignValue
{
    /// <summary>
    /// Only the identifier is stored, and equality compares that string. The referenced element is
    /// not looked up or checked here.
    /// </summary>
    public DesignReference(string ElementId) => elementId=ElementId;
    
    readonly string elementId;
    /// <summary>Gets the identifier of the referenced element.</summary>
    public string ElementId
    {
        get => elementId;
        init=>elementId=value;
    }

    public void Deconstruct(out string ElementId) => ElementId = this.ElementId;
}
