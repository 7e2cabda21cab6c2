/*
 * Holds menu glyphs as Avalonia path-data strings and turns one into a control only when Create is
 * called. The constants are plain text, so a malformed one fails in Geometry.Parse at that call
 * rather than at startup. Each call parses again and returns a new Path, so no geometry is shared
 * between menu items.
 */
using Avalonia.Controls.Shapes;
using Avalonia.Media;

namespace RiverBirch.Avalonia;

/// Line-art glyphs for menu items, as path geometry text on a small square grid. Each is built
/// as a Path of the menuIcon class, so the theme styles its stroke
public static class MenuIcons
{
    /// <summary>
    /// Each M starts a separate stroke, so one string can hold several unconnected lines; the
    /// commands are uppercase, so every point is absolute on the grid.
    /// </summary>
    public const string Reply = "M6.5,3.5 L2.5,7.5 L6.5,11.5 M3,7.5 H9.5 C11.7,7.5 13.5,9.3 13.5,11.5 V13";
    public const string ReplyAll = "M5.5,3.5 L1.5,7.5 L5.5,11.5 M9.5,3.5 L5.5,7.5 L9.5,11.5 M6,7.5 H10.5 C12.7,7.5 14.5,9.3 14.5,11.5 V13";
    public const string Forward = "M9.5,3.5 L13.5,7.5 L9.5,11.5 M13,7.5 H6.5 C4.3,7.5 2.5,9.3 2.5,11.5 V13";
    /// <summary>
    /// The closing Z applies only to the sub-path begun at 12,1.5, so the first sub-path stays an
    /// open line.
    /// </summary>
    public const string Compose = "M7,2.5 H2.5 V13.5 H13.5 V9 M12,1.5 L14.5,4 L8.5,10 L5.5,10.5 L6,7.5 Z";
    public const string Envelope = "M1.5,3.5 H14.5 V12.5 H1.5 Z M2,4 L8,8.5 L14,4";
    public const string Inbox = "M1.5,9.5 V14.5 H14.5 V9.5 L12.5,3.5 H3.5 Z M1.5,9.5 H5 L6,11.5 H10 L11,9.5 H14.5";
    public const string Drafts = "M3.5,1.5 H9.5 L12.5,4.5 V14.5 H3.5 Z M9.5,1.5 V4.5 H12.5 M5.5,8.5 H10.5 M5.5,11.5 H8.5";
    public const string Sent = "M14.5,1.5 L6.5,9.5 M14.5,1.5 L10,14.5 L6.5,9.5 L1.5,6 Z";
    public const string Archive = "M1.5,2.5 H14.5 V5.5 H1.5 Z M2.5,5.5 V13.5 H13.5 V5.5 M6,8.5 H10";
    /// <summary>
    /// The arc ends at 7.49,1.5 rather than back at 7.5,1.5 because an arc whose end equals its
    /// start draws nothing; the hundredth of a unit lets one arc run almost a full circle, and Z
    /// closes it. Minus, Info, Eye, Person, NewContact, Group, NewGroup and Book use the same
    /// trick.
    /// </summary>
    public const string Junk = "M7.5,1.5 A6,6 0 1 1 7.49,1.5 Z M3.3,3.3 L11.7,11.7";
    public const string Delete = "M1,3.5 H15 M5.5,3 V1.5 H10.5 V3 M3.5,4 V14.5 H12.5 V4 M6.5,6 V12 M9.5,6 V12";
    public const string Flag = "M3.5,1 V15 M3.5,2.5 H12.5 L10.5,5.5 L12.5,8.5 H3.5";
    public const string Folder = "M1.5,2.5 H6 L7.5,4.5 H14.5 V13.5 H1.5 Z";
    public const string Move = "M1,7.5 H9 M6,4.5 L9,7.5 L6,10.5 M9,2.5 H13.5 V12.5 H9";
    public const string Attachment = "M11.5,5 V10.5 C11.5,12.4 10,14 8,14 C6,14 4.5,12.4 4.5,10.5 V4 C4.5,2.6 5.6,1.5 7,1.5 C8.4,1.5 9.5,2.6 9.5,4 V10.5 C9.5,11.3 8.8,12 8,12 C7.2,12 6.5,11.3 6.5,10.5 V5";
    public const string Print = "M4.5,6 V1.5 H11.5 V6 M4,11.5 H1.5 V5.5 H14.5 V11.5 H12 M4.5,9.5 H11.5 V14.5 H4.5 Z";
    public const string Save = "M2.5,2.5 H11.5 L13.5,4.5 V13.5 H2.5 Z M5.5,3 V5.5 H10.5 V3 M4.5,13 V9.5 H11.5 V13";
    public const string Copy = "M5.5,5.5 H13.5 V14.5 H5.5 Z M2.5,11 V1.5 H10";
    public const string Edit = "M2.5,13.5 V11 L10.5,3 C11.1,2.4 12,2.4 12.6,3 L13,3.4 C13.6,4 13.6,4.9 13,5.5 L5,13.5 Z M9,4.5 L11.5,7";
    public const string Add = "M7.5,2 V13 M2,7.5 H13";
    public const string Minus = "M7.5,1.5 A6,6 0 1 1 7.49,1.5 Z M4.5,7.5 H10.5";
    public const string Check = "M2.5,8 L6,11.5 L13.5,4";
    public const string Info = "M7.5,1.5 A6,6 0 1 1 7.49,1.5 Z M7.5,6.5 V11 M7.5,4 V5";
    public const string Eye = "M1,7.5 C2.8,4.5 5,3 7.5,3 C10,3 12.2,4.5 14,7.5 C12.2,10.5 10,12 7.5,12 C5,12 2.8,10.5 1,7.5 Z M7.5,5.5 A2,2 0 1 1 7.49,5.5 Z";
    public const string Menu = "M2,3.5 H14 M2,7.5 H14 M2,11.5 H14";
    public const string Merge = "M3.5,1 V4.5 C3.5,7 5.5,8 7.5,8 C9.5,8 11.5,7 11.5,4.5 V1 M7.5,8 V14 M5,11.5 L7.5,14 L10,11.5";
    public const string Refresh = "M13.5,8 A5.5,5.5 0 1 1 11.9,4.1 M12.5,1 V4.5 H9";
    public const string Undo = "M5.5,2.5 L2.5,5.5 L5.5,8.5 M3,5.5 H10 C12,5.5 13.5,7 13.5,9 C13.5,11 12,12.5 10,12.5 H7";
    public const string Redo = "M10.5,2.5 L13.5,5.5 L10.5,8.5 M13,5.5 H6 C4,5.5 2.5,7 2.5,9 C2.5,11 4,12.5 6,12.5 H9";
    public const string Import = "M7.5,1 V9.5 M4.5,6.5 L7.5,9.5 L10.5,6.5 M1.5,10 V14.5 H13.5 V10";
    public const string Export = "M7.5,10 V1.5 M4.5,4.5 L7.5,1.5 L10.5,4.5 M1.5,10 V14.5 H13.5 V10";
    public const string Settings = "M1,3.5 H9 M12,3.5 H15 M10.5,1 V6 M1,7.5 H15 M1,11.5 H4 M7,11.5 H15 M5.5,9 V14";

    // Contacts
    public const string Person = "M7.5,2 A3,3 0 1 1 7.49,2 Z M2.5,14 C2.5,11 4.7,9.5 7.5,9.5 C10.3,9.5 12.5,11 12.5,14";
    public const string NewContact = "M6.5,2 A3,3 0 1 1 6.49,2 Z M1.5,14 C1.5,11 3.7,9.5 6.5,9.5 C7.5,9.5 8.4,9.7 9.1,10.1 M12.5,9 V15 M9.5,12 H15.5";
    public const string Group = "M5.5,3 A2.5,2.5 0 1 1 5.49,3 Z M1,14 C1,11.5 3,10 5.5,10 C8,10 10,11.5 10,14 M10.5,3.1 A2.4,2.4 0 0 1 10.5,7.9 M11.5,10.2 C13.5,10.6 15,12 15,14";
    /// <summary>
    /// Shares Group's first sub-path and NewContact's last two strokes, so edit them together to
    /// keep the set consistent.
    /// </summary>
    public const string NewGroup = "M5.5,3 A2.5,2.5 0 1 1 5.49,3 Z M1,14 C1,11.5 3,10 5.5,10 C6.6,10 7.6,10.3 8.4,10.8 M10.5,3.1 A2.4,2.4 0 0 1 10.5,7.9 M12.5,9 V15 M9.5,12 H15.5";
    public const string Book = "M2.5,1.5 H11.5 V14.5 H2.5 Z M12,4.5 H14 M12,7.5 H14 M12,10.5 H14 M7,3.7 A1.8,1.8 0 1 1 6.99,3.7 Z M4,11.5 C4,10 5.3,9 7,9 C8.7,9 10,10 10,11.5";
    public const string SmartGroup = "M1.5,2.5 H13.5 L9.5,7.5 V12 L5.5,14 V7.5 Z";
    // Calendar: a dated page, today marked on it, a new event (a page with a plus), and a
    // subscription (a feed's arcs)
    public const string Calendar = "M1.5,3.5 H14.5 V14.5 H1.5 Z M2,6.5 H14 M4.5,1 V5 M11.5,1 V5";
    /// <summary>
    /// Calendar's string with one closed 3-by-3 square appended; NewEvent repeats Calendar's three
    /// inner strokes as well, so a change to Calendar belongs in all three.
    /// </summary>
    public const string Today = "M1.5,3.5 H14.5 V14.5 H1.5 Z M2,6.5 H14 M4.5,1 V5 M11.5,1 V5 M6.5,9.5 H9.5 V12.5 H6.5 Z";
    /// <summary>
    /// The outline stops at 8,14.5 and starts at 14.5,8 instead of closing, which leaves the corner
    /// open for the plus strokes that NewContact and NewGroup also end with.
    /// </summary>
    public const string NewEvent = "M14.5,8 V3.5 H1.5 V14.5 H8 M2,6.5 H14 M4.5,1 V5 M11.5,1 V5 M12.5,9 V15 M9.5,12 H15.5";
    /// <summary>
    /// The final Z closes only the one-unit square; the two C curves before it stay open.
    /// </summary>
    public const string Subscribe = "M2.5,8.5 C5.3,8.5 7.5,10.7 7.5,13.5 M2.5,3.5 C8,3.5 12.5,8 12.5,13.5 M2,13 H3 V14 H2 Z";

    /// One of the glyphs above as an Avalonia path: null for no string, which is how "no icon"
    /// is said in the shared model
    public static Path? Create(string? data) => data is null
        ? null
        : new Path { Classes = { "menuIcon" }, Data = Geometry.Parse(data) };
}
