namespace TordaTia.Sdk;

/// <summary>What kind of control a design element declares, as Live reads it.</summary>
public enum DesignControlKind
{
    /// <summary>
    /// Window is 0, so an unset kind reads as a window. Custom covers whatever has no member here.
    /// </summary>
    Window, Panel, GroupBox, Tabs, TabPage,
    Button, Label, Link,
    TextBox, CheckBox, RadioButton, ComboBox, ListBox, ListView, TreeView, Table,
    Image, ProgressBar, Slider, Spinner, DatePicker,
    MenuBar, ToolBar, StatusBar, BarItem,
    ScrollBar, Splitter, Custom, Separator, Shape, Chart,
    Form, Border, TabControl, Menu, MenuItem, TreeNode,
    CalendarDatePicker, Canvas, Column, Combo, Command, Component, Container, ContentControl,
    DataGrid, DateCalendar, DateTime, DateTimePicker, Divider, Dock, DockSplitter, Ellipse,
    Field, Frame, GlyphIcon, Grid, HeaderedContentControl, HorizontalRule, LinkLabel, List,
    ListItem, ListViewItem, MediaPlayer, MenuStrip, Number, NumericField, NumericUpDown, Other,
    Pane, PasswordBox, Picture, PngImage, Popup, Progress, Radio, Range, Root, Rule, SchemaMap,
    Scroll, Segment, SelectInput, StatusStrip, Swatch, Tab, TabItem, Text, TextBlock, TextField,
    TextInput, Titled, Toggle, ToolStrip, ToolStripMenuItem, Trackbar, Tree, Unknown,
    Unrecognized, VerticalRule, Wrap
}

/// <summary>The panels the drop button can name, and where each opens.</summary>
public enum DesignDock
{
    /// <summary>
    /// Left is 0, so an unset dock reads as Left.
    /// </summary>
    Left,
    Top,
    Right,
    Bottom,
    None
}

/// <summary>How a design control's size is given: taken from its content, in pixels, or shared out.</summary>
public enum DesignGridUnit
{
    /// <summary>
    /// Auto is 0, so a size that sets no unit is taken from its content.
    /// </summary>
    Auto,
    Pixel,
    Star,
    Percent
}

/// <summary>How two controls in a form line up where one is short of the other.</summary>
public enum DesignAlignment
{
    /// <summary>
    /// Stretch is 0, so an unset alignment stretches.
    /// </summary>
    Stretch,
    Start,
    Center,
    End
}

/// <summary>How a design's panel lays its controls out, as Live reads it.</summary>
public enum DesignLayoutKind
{
    /// <summary>
    /// Absolute is 0, so an unset layout reads as absolute.
    /// </summary>
    Absolute,
    Canvas,
    Stack,
    Wrap,
    Grid,
    Dock,
    Tabs,
    Flow,
    Border,
    Fill,
    None,
    Overlay,
    TextFlow,
    UniformGrid
}
