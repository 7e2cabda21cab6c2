/*
 * Supplies 16px menu glyphs as layered vector paths. The Icons table maps each icon name to an
 * ordered array of layers, each holding SVG-style path data, an Ink name, and an optional stroke
 * width with round caps. Some path data is written out as literal strings; circles, gears and the
 * shared magnifier are built at type initialisation by the Circle, Gear and Magnifier helpers.
 * IsKnown checks a name against the table. For and Labelled pass a name to Create and wrap the
 * result, falling back to a blank 16px Canvas or to bare text when Create returns null.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace TordaTia.Studio.Views;

/// <summary>
/// Native menu glyphs — vector strokes and fills described directly as path geometry,
/// drawn in a 16px slot.
/// </summary>
internal static partial class MenuIcons
{
    /// <summary>16px — the native menu icon size.</summary>
    public const double Size = 16;

    /// <summary>The green "+" badge shared by every "new ..." icon.</summary>
    private const string PlusBadge = "M12,9 H14 V11 H16 V13 H14 V15 H12 V13 H10 V11 H12 Z";

    /// <summary>A folder outline.</summary>
    private const string Folder = "M1,3 H5.5 L7,4.5 H15 V13 H1 Z";

    /// <summary>A floppy-disk outline, used by save.</summary>
    private const string Floppy = "M2,2 H12 L14,4 V14 H2 Z M5,3 H10 V6 H5 Z M4,9 H12 V13 H4 Z";

    /// <summary>The ink a layer is painted with.</summary>
    private enum Ink
    {
        /// <summary>
        /// A layer names an Ink rather than holding a brush or colour, so no actual colour is fixed
        /// anywhere in the table; six inks are available.
        /// </summary>
        Foreground,
        Blue,
        Green,
        Red,
        Yellow,
        Purple
    }

    /// <summary>
    /// One layer of a menu icon. <paramref name="Stroke"/> makes it an outline rendered with
    /// the given width rather than a fill; <paramref name="Round"/> round-caps an open stroke.
    /// </summary>
    private sealed record Layer(string Data, Ink Ink, double Stroke = 0, bool Round = false);

    /// <summary>
    /// The key is the icon name, matched with the default ordinal, case-sensitive string comparer,
    /// so "Save" does not find "save". A layer with Stroke 0 is a fill, and a positive Stroke makes
    /// it an outline of that width. Entries use indexer initialisers, so a repeated key silently
    /// replaces the earlier entry instead of throwing. The table is built by a static field
    /// initialiser that calls Circle, Gear and Magnifier, so those helpers run once, when the type
    /// is first used. Each spread of Magnifier() copies a freshly built array, so the zoom entries
    /// do not share an array with find.
    /// </summary>
    private static readonly Dictionary<string, Layer[]> Icons = new()
    {
        ["new-file"] =
        [
            new(
                "M9.5,14.5 H3.5 V1.5 H9.5 L12.5,4.5 V7.5 M9.5,1.5 V4.5 H12.5",
                Ink.Foreground,
                1),
            new(PlusBadge, Ink.Green)
        ],
        ["new-folder"] =
        [
            new("M1,3 H5.5 L7,4.5 H13 V8 H9 V13 H1 Z", Ink.Yellow),
            new(PlusBadge, Ink.Green)
        ],
        ["new-solution"] =
        [
            new(
                "M1,1.5 H13 V8 H9 V13.5 H1 Z M3,4 H11 V5.5 H3 Z M3,8 H7.5 V9.5 H3 Z",
                Ink.Purple),
            new(PlusBadge, Ink.Green)
        ],
        ["disconnect"] =
        [
            new("M0.5,8 H2.5 M6.5,6 H8.5 M6.5,10 H8.5 M14,8 H15.5", Ink.Foreground, 1),
            new("M2.5,5 H6.5 V11 H2.5 Z", Ink.Foreground),
            new("M11,5 H14 V11 H11 Z", Ink.Foreground),
            new("M8,13.5 L11.5,2.5", Ink.Red, 1.5, true)
        ],
        ["solution-view"] =
        [
            new("M1,1.5 H6 V6 H1 Z", Ink.Purple),
            new(
                "M3.5,6 V12.5 M3.5,8.5 H7.5 M3.5,12.5 H7.5"
                + " M8,3.75 H15 M11,8.5 H15 M11,12.5 H15",
                Ink.Foreground,
                1),
            new("M7.5,7 H10.5 V10 H7.5 Z", Ink.Blue),
            new("M7.5,11 H10.5 V14 H7.5 Z", Ink.Blue)
        ],
        ["chat"] =
        [
            new("M2.5,2.5 H13.5 V10.5 H7 L4,13.5 V10.5 H2.5 Z", Ink.Blue, 1, true),
            new("M8,3.5 L8.8,5.7 L11,6.5 L8.8,7.3 L8,9.5 L7.2,7.3 L5,6.5 L7.2,5.7 Z", Ink.Yellow)
        ],
        ["device"] =
        [
            new("M4.5,1.5 H11.5 V14.5 H4.5 Z", Ink.Foreground, 1, true),
            new("M6,3 H10 V11 H6 Z", Ink.Blue),
            new("M7.25,12.25 H8.75 V13.5 H7.25 Z", Ink.Foreground)
        ],
        // The green "+" alone.
        ["add"] = [new("M7,2 H9 V7 H14 V9 H9 V14 H7 V9 H2 V7 H7 Z", Ink.Green)],
        ["new-project"] =
        [
            new("M8.5,13.5 H2.5 V4.5 H13.5 V7.5 M2.5,4.5 L4.5,2.5 H11.5 L13.5,4.5", Ink.Purple, 1),
            new(PlusBadge, Ink.Green)
        ],
        ["open-file"] =
        [
            new("M1,3 H5.5 L7,4.5 H13 V6.5 H4.5 L1,12.5 Z", Ink.Yellow),
            new("M5,7.5 H15.5 L12.5,13.5 H1.5 Z", Ink.Yellow)
        ],
        ["folder"] = [new(Folder, Ink.Yellow)],
        ["open-folder"] =
        [
            new("M1,3 H5.5 L7,4.5 H13 V6.5 H4.5 L1,12.5 Z", Ink.Yellow),
            new("M5,7.5 H15.5 L12.5,13.5 H1.5 Z", Ink.Yellow)
        ],
        ["save"] = [new(Floppy, Ink.Blue)],
        ["save-all"] =
        [
            new("M5,1 H13 L15,3 V11 H12 V4 H5 Z", Ink.Blue),
            new(
                "M1,5 H9 L11,7 V15 H1 Z M3,6 H7.5 V8 H3 Z M3,11 H9 V14 H3 Z",
                Ink.Blue)
        ],
        ["undo"] =
        [
            new("M5,6 H10 A3.5,3.5 0 0 1 10,13 H7", Ink.Foreground, 1.5, true),
            new("M1.5,6 L5.5,2.5 V9.5 Z", Ink.Foreground)
        ],
        ["redo"] =
        [
            new("M11,6 H6 A3.5,3.5 0 0 0 6,13 H9", Ink.Foreground, 1.5, true),
            new("M14.5,6 L10.5,2.5 V9.5 Z", Ink.Foreground)
        ],
        ["cut"] =
        [
            new(Circle(4.5, 12, 2.3), Ink.Foreground, 1),
            new(Circle(11.5, 12, 2.3), Ink.Foreground, 1),
            new("M6,10.2 L11.5,1.5 M10,10.2 L4.5,1.5", Ink.Foreground, 1, true)
        ],
        ["copy"] =
        [
            new("M5.5,4 V1.5 H14.5 V11.5 H11", Ink.Foreground, 1),
            new("M1.5,4.5 H10.5 V14.5 H1.5 Z", Ink.Foreground, 1)
        ],
        ["paste"] =
        [
            new("M2,2.5 H12 V6 H7 V15 H2 Z", Ink.Yellow),
            new("M5,1 H9 V4 H5 Z", Ink.Foreground),
            new("M7.5,6.5 H14.5 V15.5 H7.5 Z", Ink.Foreground, 1)
        ],
        ["delete"] = [new("M3.5,3.5 L12.5,12.5 M12.5,3.5 L3.5,12.5", Ink.Red, 2, true)],
        ["rename"] =
        [
            new("M10.5,2.5 L13.5,5.5 L5.5,13.5 L2,14 L2.5,10.5 Z M9,4 L12,7", Ink.Foreground, 1)
        ],
        ["find"] = Magnifier(),
        ["replace"] =
        [
            new("M2,5 H11", Ink.Foreground, 1, true),
            new("M14,5 L10.5,1.5 V8.5 Z", Ink.Foreground),
            new("M14,11 H5", Ink.Blue, 1, true),
            new("M2,11 L5.5,7.5 V14.5 Z", Ink.Blue)
        ],
        ["zoom-in"] = [.. Magnifier(), new("M4.5,6.5 H8.5 M6.5,4.5 V8.5", Ink.Foreground, 1)],
        ["zoom-out"] = [.. Magnifier(), new("M4.5,6.5 H8.5", Ink.Foreground, 1)],
        ["home"] = [new("M1.5,8 L8,2 L14.5,8 M3.5,6.5 V14.5 H12.5 V6.5 M6.5,14.5 V10.5 H9.5 V14.5", Ink.Foreground, 1)],
        ["theme"] = [new("M9,1.5 A6.5,6.5 0 1 0 14.5,10.5 A5,5 0 0 1 9,1.5 Z", Ink.Foreground)],
        ["format"] = [new("M2,3.5 H14 M4,6.5 H12 M4,9.5 H14 M2,12.5 H10", Ink.Foreground, 1)],
        ["comment"] = [new("M2.5,2.5 H13.5 V10.5 H7 L4,13.5 V10.5 H2.5 Z", Ink.Foreground, 1)],
        ["lightbulb"] =
        [
            new("M8,1 A4.5,4.5 0 0 1 10.5,9.3 V11 H5.5 V9.3 A4.5,4.5 0 0 1 8,1 Z", Ink.Yellow),
            new("M6,12.5 H10 M6.5,14.5 H9.5", Ink.Foreground, 1)
        ],
        ["run"] = [new("M4,2 L14,8 L4,14 Z", Ink.Green)],
        ["run-without-debugging"] = [new("M4.5,2.8 L13,8 L4.5,13.2 Z", Ink.Green, 1.5)],
        ["pause"] = [new("M4,3 H7 V13 H4 Z M9,3 H12 V13 H9 Z", Ink.Blue)],
        ["stop"] = [new("M3,3 H13 V13 H3 Z", Ink.Red)],
        ["step-over"] =
        [
            new("M2,10 A5.5,5.5 0 0 1 12.5,7", Ink.Blue, 2),
            new("M9.5,6.5 H15.5 L12.5,10.5 Z", Ink.Blue),
            new(Circle(8, 13.8, 1.9), Ink.Foreground)
        ],
        ["step-into"] =
        [
            new("M8,1 V7", Ink.Blue, 2),
            new("M3.5,6.5 H12.5 L8,11 Z", Ink.Blue),
            new(Circle(8, 13.8, 1.9), Ink.Foreground)
        ],
        ["step-out"] =
        [
            new("M8,10.5 V5", Ink.Blue, 2),
            new("M3.5,5.5 H12.5 L8,1 Z", Ink.Blue),
            new(Circle(8, 13.8, 1.9), Ink.Foreground)
        ],
        ["breakpoint"] = [new(Circle(8, 8, 5.5), Ink.Red)],
        ["breakpoint-disabled"] = [new(Circle(8, 8, 5), Ink.Red, 1.5)],
        ["delete-breakpoints"] =
        [
            new(Circle(6.5, 6.5, 5.5), Ink.Red),
            new("M10.5,10.5 L15,15 M15,10.5 L10.5,15", Ink.Foreground, 1.8, true)
        ],
        ["build"] =
        [
            new("M1,10 H7.5 V14 H1 Z M8.5,10 H15 V14 H8.5 Z", Ink.Foreground),
            new("M4.5,4.5 H11.5 V8.5 H4.5 Z", Ink.Blue),
            new("M7,1 H9 V3.5 H7 Z", Ink.Blue)
        ],
        ["test"] =
        [
            new("M5.5,1.5 H10.5 M6.5,1.5 V6 L2.5,14.5 H13.5 L9.5,6 V1.5", Ink.Foreground, 1),
            new("M4.4,11 H11.6 L13,14 H3 Z", Ink.Green)
        ],
        ["run-all"] = [new("M1.5,3 L8,8 L1.5,13 Z M8,3 L14.5,8 L8,13 Z", Ink.Green)],
        ["run-failed"] = [new("M2,2 L10,7 L2,12 Z", Ink.Green), new(Circle(12.5, 12.5, 3), Ink.Red)],
        ["commit"] =
        [
            new(Circle(8, 8, 2.8), Ink.Foreground, 1.5),
            new("M1,8 H5.2 M10.8,8 H15", Ink.Foreground, 1.5)
        ],
        ["branch"] =
        [
            new(Circle(4.5, 3.5, 1.8), Ink.Foreground, 1),
            new(Circle(4.5, 12.5, 1.8), Ink.Foreground, 1),
            new(Circle(11.5, 4.5, 1.8), Ink.Foreground, 1),
            new("M4.5,5.3 V10.7 M11.5,6.3 C11.5,9 4.5,8 4.5,10.7", Ink.Foreground, 1)
        ],
        ["history"] =
        [
            new(Circle(8, 8, 6.2), Ink.Foreground, 1),
            new("M8,4.5 V8 H11", Ink.Foreground, 1, true)
        ],
        ["fetch"] = [new("M8,1.5 V9.5 M4.5,6 L8,9.5 L11.5,6", Ink.Foreground, 1.5, true), new("M2.5,10 V13.5 H13.5 V10", Ink.Foreground, 1, true)],
        ["pull"] = [new("M8,1.5 V11 M4,7 L8,11 L12,7", Ink.Foreground, 1.5, true), new("M3,14 H13", Ink.Foreground, 1.5, true)],
        ["push"] = [new("M8,12 V2.5 M4,6.5 L8,2.5 L12,6.5", Ink.Foreground, 1.5, true), new("M3,14 H13", Ink.Foreground, 1.5, true)],
        ["sync"] =
        [
            new("M5,13.5 V2.5 M2,5.5 L5,2.5 L8,5.5", Ink.Foreground, 1.5, true),
            new("M11,2.5 V13.5 M8,10.5 L11,13.5 L14,10.5", Ink.Foreground, 1.5, true)
        ],
        ["refresh"] =
        [
            new("M13,8.5 A5,5 0 1 1 11,3.8", Ink.Foreground, 1.5),
            new("M8.5,1.5 L14,1.5 L13.5,7 Z", Ink.Foreground)
        ],
        ["settings"] = [new(Gear(8, 8, 7.2, 5.4, 2.2), Ink.Foreground)],
        ["plugin"] = [new("M2,5 H5.5 A2,2 0 1 1 9.5,5 H13 V8.5 A2,2 0 1 1 13,12.5 V15 H2 Z", Ink.Purple)],
        ["terminal"] = [new("M1.5,2.5 H14.5 V13.5 H1.5 Z", Ink.Foreground, 1), new("M4,6 L6.5,8 L4,10 M8,10.5 H11.5", Ink.Foreground, 1, true)],
        ["output"] =
        [
            new("M1.5,2.5 H14.5 V13.5 H1.5 Z", Ink.Foreground, 1),
            new("M4,6.5 H12 M4,9 H10 M4,11.5 H11", Ink.Foreground, 1)
        ],
        ["error-list"] =
        [
            new(Circle(8, 8, 6), Ink.Red, 1.5),
            new("M5.5,5.5 L10.5,10.5 M10.5,5.5 L5.5,10.5", Ink.Red, 1.5, true)
        ],
        ["solution"] = [new("M2,2 H14 V14 H2 Z M4,5 H12 V7 H4 Z M4,9 H12 V11 H4 Z", Ink.Purple)],
        ["properties"] =
        [
            new("M2,3 H4 V5 H2 Z M2,7 H4 V9 H2 Z M2,11 H4 V13 H2 Z", Ink.Foreground),
            new("M6,4 H14 M6,8 H14 M6,12 H14", Ink.Foreground, 1)
        ],
        ["task-list"] =
        [
            new("M2,4 L3.5,5.5 L6,2.5 M2,10 L3.5,11.5 L6,8.5", Ink.Green, 1.5, true),
            new("M8,4.5 H14 M8,10.5 H14", Ink.Foreground, 1)
        ],
        ["call-stack"] =
        [
            new("M1.5,1.5 H11.5 V5.5 H1.5 Z M3.5,6.5 H13.5 V10.5 H3.5 Z", Ink.Foreground, 1),
            new("M5,11 H15.5 V15 H5 Z", Ink.Blue)
        ],
        ["outline"] =
        [
            new("M1,2 H4 V5 H1 Z", Ink.Foreground),
            new("M5,7 H8 V10 H5 Z M5,12 H8 V15 H5 Z", Ink.Blue),
            new("M2.5,5 V13.5 H5 M2.5,8.5 H5 M5.5,3.5 H15", Ink.Foreground, 1)
        ],
        ["layout"] = [new("M1.5,2.5 H14.5 V13.5 H1.5 Z M6.5,2.5 V13.5 M6.5,8.5 H14.5", Ink.Foreground, 1)],
        ["log"] =
        [
            new("M3.5,1.5 H9.5 L12.5,4.5 V14.5 H3.5 Z M9.5,1.5 V4.5 H12.5", Ink.Foreground, 1),
            new("M5.5,7.5 H10.5 M5.5,10 H10.5 M5.5,12.5 H9", Ink.Foreground, 1)
        ],
        ["info"] =
        [
            new(Circle(8, 8, 6.2), Ink.Blue, 1),
            new(Circle(8, 5, 1), Ink.Blue),
            new("M8,7.5 V12", Ink.Blue, 1.5)
        ],
        ["error"] =
        [
            new(Circle(8, 8, 6.2), Ink.Red, 1.5),
            new("M5.5,5.5 L10.5,10.5 M10.5,5.5 L5.5,10.5", Ink.Red, 1.5, true)
        ],
        ["warning"] =
        [
            new("M8,1.5 L14.5,13.5 H1.5 Z", Ink.Yellow, 1.3, true),
            new("M8,5.5 V9", Ink.Foreground, 1.5, true),
            new(Circle(8, 11.3, 0.9), Ink.Foreground)
        ],
        ["previous"] = [new("M8,13.5 V3 M3.5,7.5 L8,3 L12.5,7.5", Ink.Foreground, 1.5, true)],
        ["next"] = [new("M8,2.5 V13 M3.5,8.5 L8,13 L12.5,8.5", Ink.Foreground, 1.5, true)],
        ["close"] = [new("M4,4 L12,12 M12,4 L4,12", Ink.Foreground, 1.5, true)],
        ["check"] = [new("M3,8.5 L6.5,12 L13,4.5", Ink.Blue, 2, true)],
        ["passed"] = [new("M3,8.5 L6.5,12 L13,4.5", Ink.Green, 2, true)],
        ["failed"] = [new("M4,4 L12,12 M12,4 L4,12", Ink.Red, 2, true)],
        ["skipped"] = [new(Circle(8, 8, 5.5), Ink.Foreground, 1), new("M4.1,11.9 L11.9,4.1", Ink.Foreground, 1)],
        ["not-run"] = [new(Circle(8, 8, 5), Ink.Foreground, 1)],
        ["running"] = [new(Circle(8, 8, 4.5), Ink.Blue)],
        ["current-frame"] = [new("M1.5,6 H8 V2.5 L14.5,8 L8,13.5 V10 H1.5 Z", Ink.Yellow)],
        ["locals"] = [new("M1.5,2.5 H14.5 V13.5 H1.5 Z M1.5,6 H14.5 M1.5,9.75 H14.5 M7,2.5 V13.5", Ink.Foreground, 1), new("M8.5,7 H13 V8.75 H8.5 Z M8.5,10.75 H13 V12.5 H8.5 Z", Ink.Blue)],
        ["watch"] =
        [
            new("M1,8 C4,3 12,3 15,8 C12,13 4,13 1,8 Z", Ink.Foreground, 1.2),
            new(Circle(8, 8, 2.3), Ink.Blue)
        ],
        ["immediate"] =
        [
            new("M1.5,2.5 H14.5 V13.5 H1.5 Z", Ink.Foreground, 1),
            new("M9,4 L5,9 H7.75 L6.75,12.5 L11,7.25 H8.25 Z", Ink.Yellow)
        ],
        ["database"] =
        [
            new("M2.5,4 A5.5,2 0 0 0 13.5,4 V12.5 A5.5,2 0 0 1 2.5,12.5 Z", Ink.Blue),
            new("M2.5,3.5 A5.5,2 0 0 1 13.5,3.5 A5.5,2 0 0 1 2.5,3.5 Z", Ink.Blue, 1)
        ],
        ["table"] =
        [
            new("M1.5,2.5 H14.5 V6 H1.5 Z", Ink.Blue),
            new("M1.5,2.5 H14.5 V13.5 H1.5 Z M1.5,9.5 H14.5 M6.5,6 V13.5", Ink.Foreground, 1)
        ],
        ["view"] =
        [
            new("M1.5,2.5 H14.5 V6 H1.5 Z", Ink.Green),
            new("M1.5,2.5 H14.5 V13.5 H1.5 Z M1.5,9.5 H14.5 M6.5,6 V13.5", Ink.Foreground, 1)
        ],
        ["procedure"] =
        [
            new("M8.5,14.5 H2.5 V1.5 H8.5 L11.5,4.5 V7 M8.5,1.5 V4.5 H11.5 M4.5,7.5 H8 M4.5,10 H7", Ink.Foreground, 1),
            new(Gear(12, 12, 4, 3, 1.2), Ink.Purple)
        ],
        ["function"] =
        [
            new("M10.5,2.5 C8.5,1.5 7,2.5 7,5 V14 M4.5,6.5 H10", Ink.Purple, 1.5, true),
            new("M10,9 L14.5,14 M14.5,9 L10,14", Ink.Foreground, 1.3, true)
        ],
        ["schema"] =
        [
            new("M5,2 C3,2 3.5,4.5 3.5,6 C3.5,7.5 2.5,8 1.5,8 C2.5,8 3.5,8.5 3.5,10 C3.5,11.5 3,14 5,14", Ink.Blue, 1.3, true),
            new("M11,2 C13,2 12.5,4.5 12.5,6 C12.5,7.5 13.5,8 14.5,8 C13.5,8 12.5,8.5 12.5,10 C12.5,11.5 13,14 11,14", Ink.Blue, 1.3, true),
            new(Circle(8, 8, 1.5), Ink.Foreground)
        ],
        ["server"] =
        [
            new("M2.5,1.5 H13.5 V6.5 H2.5 Z M2.5,8.5 H13.5 V13.5 H2.5 Z", Ink.Foreground, 1),
            new(Circle(5, 4, 1), Ink.Green),
            new(Circle(5, 11, 1), Ink.Green),
            new("M8,4 H11.5 M8,11 H11.5", Ink.Foreground, 1)
        ],
        ["column"] =
        [
            new("M4.5,1.5 H11.5 V14.5 H4.5 Z", Ink.Foreground, 1),
            new("M5,2 H11 V5 H5 Z", Ink.Blue),
            new("M4.5,8.5 H11.5 M4.5,11.5 H11.5", Ink.Foreground, 1)
        ],
        ["key"] =
        [
            new(Circle(5, 8, 3), Ink.Yellow, 1.8),
            new("M8,8 H15 M12.5,8 V11 M14.5,8 V10.5", Ink.Yellow, 1.8)
        ],
        ["float"] =
        [
            new("M6,6.5 H1.5 V14.5 H9.5 V10", Ink.Foreground, 1),
            new("M6.5,1.5 H14.5 V9.5 H6.5 Z", Ink.Blue, 1),
            new("M6.5,1.5 H14.5 V4 H6.5 Z", Ink.Blue)
        ],
        ["pin"] =
        [
            new("M5,1.5 H11 M6.5,1.5 V6.5 L4.5,9.5 H11.5 L9.5,6.5 V1.5", Ink.Foreground, 1),
            new("M8,9.5 V15", Ink.Foreground, 1, true)
        ],
        ["auto-hide"] =
        [
            new("M14.5,5 V11 M14.5,6.5 H9.5 L6.5,4.5 V11.5 L9.5,9.5 H14.5", Ink.Foreground, 1),
            new("M6.5,8 H1", Ink.Foreground, 1, true)
        ],
        ["document"] = [new("M3.5,1.5 H9.5 L12.5,4.5 V14.5 H3.5 Z M9.5,1.5 V4.5 H12.5", Ink.Foreground, 1)],
        ["split-horizontal"] = [new("M8,3 H14 V13 H8 Z", Ink.Blue), new("M1.5,2.5 H14.5 V13.5 H1.5 Z M8,2.5 V13.5", Ink.Foreground, 1)],
        ["split-vertical"] = [new("M2,8 H14 V13 H2 Z", Ink.Blue), new("M1.5,2.5 H14.5 V13.5 H1.5 Z M1.5,8 H14.5", Ink.Foreground, 1)],
        ["markdown"] =
        [
            new("M1.5,3.5 H14.5 V12.5 H1.5 Z", Ink.Foreground, 1, true),
            new("M3.75,10.5 V5.5 L5.75,8 L7.75,5.5 V10.5", Ink.Foreground, 1.3, true),
            new("M11,5.5 V8.5", Ink.Blue, 1.3, true),
            new("M9,8.25 H13 L11,10.75 Z", Ink.Blue)
        ],
        ["lock"] =
        [
            new("M5,7.5 V5 A3,3 0 0 1 11,5 V7.5", Ink.Foreground, 1.5),
            new("M3,7 H13 V14.5 H3 Z M7.25,9.5 H8.75 V12.5 H7.25 Z", Ink.Foreground)
        ],
        ["unlock"] =
        [
            new("M11,7.5 V4.5 A3,3 0 0 0 5,4.5 V5", Ink.Foreground, 1.5),
            new("M3,7 H13 V14.5 H3 Z M7.25,9.5 H8.75 V12.5 H7.25 Z", Ink.Yellow)
        ],
        ["remove"] = [new("M2,7 H14 V9 H2 Z", Ink.Red)],
        ["save-as"] =
        [
            new(
                "M1,1 H9.5 L11,2.5 V11 H1 Z M3,2 H8 V4.5 H3 Z M2.5,7 H9.5 V10 H2.5 Z",
                Ink.Blue),
            new("M14,8.5 L15.5,10 L10.5,15 L8.5,15.5 L9,13.5 Z", Ink.Foreground, 1)
        ],
        ["exit"] =
        [
            new("M9.5,4.5 V1.5 H2.5 V14.5 H9.5 V11.5", Ink.Foreground, 1),
            new("M6,8 H14.5 M11.5,5 L14.5,8 L11.5,11", Ink.Blue, 1.5, true)
        ],
        ["select-all"] =
        [
            new("M1.5,5 V1.5 H5 M11,1.5 H14.5 V5 M14.5,11 V14.5 H11 M5,14.5 H1.5 V11", Ink.Foreground, 1),
            new("M4,5 H12 V6.5 H4 Z M4,9.5 H10 V11 H4 Z", Ink.Blue)
        ],
        ["go-to-line"] =
        [
            new("M7,3.5 H15 M7,12.5 H15", Ink.Foreground, 1),
            new("M7,8 H15", Ink.Blue, 1.5),
            new("M1,4.5 L5,8 L1,11.5 Z", Ink.Blue)
        ],
        ["go-to-definition"] =
        [
            new("M1.5,8 H8 M5,5 L8,8 L5,11", Ink.Blue, 1.5, true),
            new("M14,2 C12,2 12.5,4.5 12.5,6 C12.5,7.5 11.5,8 10.5,8 C11.5,8 12.5,8.5 12.5,10 C12.5,11.5 12,14 14,14", Ink.Foreground, 1.3, true)
        ],
        ["clean"] =
        [
            new("M14.5,1.5 L9,7", Ink.Foreground, 1.5, true),
            new("M6.5,6 L10,9.5 L8,14.5 H1.5 V11 Z", Ink.Yellow)
        ],
        ["diff"] =
        [
            new("M1.5,1.5 H7 V14.5 H1.5 Z M9,1.5 H14.5 V14.5 H9 Z", Ink.Foreground, 1),
            new("M3,4.5 H5.5 V6 H3 Z", Ink.Red),
            new("M10.5,8.5 H13 V10 H10.5 Z", Ink.Green),
            new("M3,9.25 H5.5 M3,11.75 H5.5 M10.5,5.25 H13 M10.5,11.75 H13", Ink.Foreground, 1)
        ],
        ["command-palette"] =
        [
            new("M1.5,2.5 H14.5 V13.5 H1.5 Z", Ink.Foreground, 1),
            new("M3,4 H13 V7 H3 Z", Ink.Blue),
            new("M3.5,9.5 H11 M3.5,11.75 H9", Ink.Foreground, 1)
        ],
        ["preview"] =
        [
            new("M7,14.5 H2.5 V1.5 H8.5 L11.5,4.5 V7.5 M8.5,1.5 V4.5 H11.5", Ink.Foreground, 1),
            new("M8,12 C9.5,9.5 13.5,9.5 15,12 C13.5,14.5 9.5,14.5 8,12 Z", Ink.Foreground, 1),
            new(Circle(11.5, 12, 1.2), Ink.Blue)
        ],
        ["code"] =
        [
            new("M5,4 L1.5,8 L5,12 M11,4 L14.5,8 L11,12", Ink.Foreground, 1.5, true),
            new("M9.5,2.5 L6.5,13.5", Ink.Blue, 1.5, true)
        ],
        ["designer"] =
        [
            new("M1.5,2.5 H14.5 V13.5 H1.5 Z M3.5,7.5 H12.5", Ink.Foreground, 1),
            new("M1.5,2.5 H14.5 V5 H1.5 Z", Ink.Foreground),
            new("M8.5,10 H12.5 V12 H8.5 Z", Ink.Blue)
        ],
        ["close-all"] =
        [
            new("M5.5,4 V1.5 H14.5 V11.5 H11", Ink.Foreground, 1),
            new("M1.5,4.5 H10.5 V14.5 H1.5 Z", Ink.Foreground, 1),
            new("M4,7.5 L8,11.5 M8,7.5 L4,11.5", Ink.Foreground, 1.5, true)
        ],
        ["script"] =
        [
            new("M3.5,1.5 H9.5 L12.5,4.5 V14.5 H3.5 Z M9.5,1.5 V4.5 H12.5", Ink.Foreground, 1),
            new("M5.5,7.5 H10.5 M5.5,10 H10.5 M5.5,12.5 H9", Ink.Blue, 1)
        ]
    };

    private static Layer Fill(string data, Ink ink = Ink.Foreground) => new(data, ink);

    /// <summary>
    /// Builds a stroked layer. Width defaults to 1, so a Line is an outline unless a width of 0 is
    /// passed, which would turn it back into a fill under the Stroke = 0 rule. Round only matters
    /// for open strokes, where it round-caps the ends.
    /// </summary>
    private static Layer Line(
        string data,
        Ink ink = Ink.Foreground,
        double width = 1,
        bool round = false) => new(data, ink, width, round);

    /// <summary>The Magnifier glyph, shared by find and the zoom icons.</summary>
    private static Layer[] Magnifier() =>
    [
        Line(Circle(6.5, 6.5, 4.5), width: 1.5),
        Line("M10,10 L14.5,14.5", width: 2.5, round: true)
    ];

    /// <summary>A circle as an SVG path of two half-circle arcs.</summary>
    private static string Circle(double x, double y, double r) => FormattableString.Invariant(
        $"M{x - r},{y} A{r},{r} 0 1 0 {x + r},{y} A{r},{r} 0 1 0 {x - r},{y} Z");

    /// <summary>An eight-tooth gear outline with a circular hole in the middle.</summary>
    private static string Gear(double x, double y, double outer, double inner, double hole)
    {
        // Collects the polygon vertices as formatted "x,y" strings: four per tooth, eight teeth,
        // 32 vertices in all, joined into one closed subpath below.
        var teeth = new List<string>();

        // The tooth count 8 appears here and again in the angle formula and the span; changing the
        // count means changing all three, or teeth will overlap or leave gaps.
        for (var i = 0; i < 8; i++)
        {
            // Start angle of tooth i, in radians. For example, i = 3 gives 2π·3/8 = 3π/4, which is
            // 135°. Avalonia's y axis points down, so increasing angles run clockwise on screen.
            var angle = 2 * Math.PI * i / 8;
            // One tooth's share of the circle is an eighth of a turn (45°). The offsets below are
            // fractions of this span.
            var span = Math.PI / 4;

            // Tooth profile within one span: it starts on the inner radius at 0, ramps out to the
            // outer radius by 0.2, runs along the outer radius to 0.5, and drops back to the inner
            // radius at 0.7. The segment from 0.7 to the next tooth's 0 is a straight chord at the
            // inner radius, forming the gap between teeth.
            foreach (var (offset, radius) in new[] { (0.0, inner), (0.2, outer), (0.5, outer), (0.7, inner) })
            {
                // Absolute angle of this vertex. For Gear(8, 8, 7.2, 5.4, 2.2), tooth 0 at offset
                // 0.2 gives a = π/20 ≈ 0.157 rad.
                var a = angle + offset * span;
                // Formats the vertex with at most two decimals, using the invariant culture so the
                // decimal point stays "." and cannot collide with the "," coordinate separator
                // under a comma-decimal locale. Continuing the example: 8 + 7.2·cos(0.157) ≈ 15.11
                // and 8 + 7.2·sin(0.157) ≈ 9.13, so the string is "15.11,9.13". The offset-0
                // vertex of the same tooth is "13.4,8".
                teeth.Add(FormattableString.Invariant(
                    $"{x + radius * Math.Cos(a):0.##},{y + radius * Math.Sin(a):0.##}"));
            }
        }

        // "M" starts at the first vertex and " L" draws a line to each following one. "Z" closes
        // the tooth outline, and the centre circle of radius hole is appended as a second closed
        // subpath in the same data string.
        return "M" + string.Join(" L", teeth) + " Z " + Circle(x, y, hole);
    }

    /// <summary>
    /// Plain lookup in Icons with the same case-sensitive matching. Dictionary.ContainsKey throws
    /// ArgumentNullException for a null name rather than returning false.
    /// </summary>
    public static bool IsKnown(string icon) => Icons.ContainsKey(icon);

    /// <summary>A blank 16px slot, used where an item has no icon.</summary>
    public static Control Blank() => new Canvas { Width = Size, Height = Size };

    /// <summary>
    /// When Create returns null for the name, an empty 16px Canvas takes its place. The result is
    /// therefore never null and always fills the same 16px slot as a real glyph.
    /// </summary>
    public static Control For(string icon) => Create(icon, null) ?? Blank();

    /// <summary>
    /// A menu item's header — its icon beside its text, or the text alone when there is
    /// no icon for it.
    /// </summary>
    public static Control Labelled(string icon, string text)
    {
        // Vertical centring lets the text line up with the 16px glyph beside it inside the
        // horizontal StackPanel.
        var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        // Uses the same Create call as For, but here a null result is handled without the
        // blank-slot fallback.
        var glyph = Create(icon, null);

        // When Create returns null, no blank 16px Canvas is inserted here, unlike in For.
        if (glyph is null)
        {
            // Returns only the TextBlock, so the text starts at the header's left edge instead of
            // after an icon's width plus spacing.
            return label;
        }

        // The glyph comes first and the text second, with 5px between them. Both become children
        // of the new panel, so neither can be added to another parent while it stays attached.
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Children = { glyph, label } };
    }
}
