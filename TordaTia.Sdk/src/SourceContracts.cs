/*
 * Describes how a container lays out its children and where each element sits inside its parent's
 * layout. The Inset and Margin spacings are written through DesignSpacingConverter when serialized
 * with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace TordaTia.Sdk;

public sealed record DesignLayout(DesignLayoutKind Kind)
{
    /// <summary>
    /// Unlike its siblings, Horizontal has a public setter, so it can be changed after the record
    /// is built.
    /// </summary>
    public bool Horizontal { get; set; }
    public double Spacing { get; init; }
    public double LineSpacing { get; init; }
    public DesignAlignment ContentAlignment { get; init; }
    public DesignAlignment CrossAlignment { get; init; }
    public bool UniformItems { get; init; }
    public double? TileWidth { get; init; }
    public double? TileHeight { get; init; }
    public IReadOnlyList<DesignGridLength> Rows { get; init; } = [];
    public IReadOnlyList<DesignGridLength> Columns { get; init; } = [];
    /// <summary>
    /// Defaults to true when not given.
    /// </summary>
    public bool LastChildFill { get; init; } = true;
    public bool Justify { get; init; }

    [JsonConverter(typeof(DesignSpacingConverter))]
    public DesignSpacing Inset { get; init; } = new(0, 0, 0, 0);
}

public sealed record DesignSlot
{
    [JsonConverter(typeof(DesignSpacingConverter))]
    public DesignSpacing Margin { get; init; } = new(0, 0, 0, 0);
    public double? Width { get; init; }
    public double? Height { get; init; }
    public bool PreferredSize { get; init; }
    public DesignAlignment HorizontalAlignment { get; init; }
    public DesignAlignment VerticalAlignment { get; init; }
    public int Row { get; init; }
    public int Column { get; init; }
    /// <summary>
    /// RowSpan and ColumnSpan default to 1, so a slot covers a single cell unless set.
    /// </summary>
    public int RowSpan { get; init; } = 1;
    public int ColumnSpan { get; init; } = 1;
    public DesignDock Dock { get; init; }
    public double? Left { get; init; }
    public double? Top { get; init; }
    public bool TextRun { get; init; }
}
