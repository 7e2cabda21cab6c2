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
    Border, TreeNode, Column, Command, Component, Dock, Ellipse, GlyphIcon, Grid, HorizontalRule,
    ListItem, MediaPlayer, NumericField, PngImage, SchemaMap, Segment, Swatch, TextBlock, VerticalRule, Wrap,

    // The other names the designers give a kind above: each is that kind, so the surface and renderer read it.
    Form = Window, Frame = Window, Root = Window, ContentControl = Panel, Container = Panel, Pane = Panel, Canvas = Panel,
    HeaderedContentControl = GroupBox, Titled = GroupBox, TabControl = Tabs, TabItem = TabPage, Tab = TabPage,
    Text = Label, LinkLabel = Link, TextInput = TextBox, TextField = TextBox, PasswordBox = TextBox, Toggle = CheckBox,
    Radio = RadioButton, Combo = ComboBox, SelectInput = ComboBox, Popup = ComboBox, List = ListBox, Tree = TreeView,
    DataGrid = Table, ListViewItem = ListItem, Picture = Image, Progress = ProgressBar, Trackbar = Slider, Range = Slider,
    NumericUpDown = Spinner, Number = Spinner, DateCalendar = DatePicker, DateTimePicker = DatePicker,
    CalendarDatePicker = DatePicker, DateTime = DatePicker, Field = DatePicker, Menu = MenuBar, MenuStrip = MenuBar,
    MenuItem = BarItem, ToolStripMenuItem = BarItem, ToolStrip = ToolBar, StatusStrip = StatusBar, Scroll = ScrollBar,
    DockSplitter = Splitter, Divider = Separator, Rule = Separator, Other = Custom, Unknown = Custom, Unrecognized = Custom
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
