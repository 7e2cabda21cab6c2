/*
 * Defines a fixed list of three screen presets for keypad phone emulators, each giving pixel size,
 * density and a description.
 */
namespace TordaTia.Plugin.Android;

// A screen a keypad phone emulator can be given.
internal sealed record KeypadScreen(string Title, int Width, int Height, int Density, string Detail)
{
    /// <summary>
    /// The landscape preset swaps the QVGA width and height, 240 and 320, and keeps the same
    /// density of 120.
    /// </summary>
    public static readonly IReadOnlyList<KeypadScreen> All =
    [
        new KeypadScreen("240×320 (QVGA)", 240, 320, 120, "Most keypad phones: candybar and flip phones"),
        new KeypadScreen("480×640 (VGA)", 480, 640, 240, "Newer Android flip phones, such as the Cat S22 Flip"),
        new KeypadScreen("320×240 (QVGA landscape)", 320, 240, 120, "Phones whose screen is wider than tall"),
    ];
}
