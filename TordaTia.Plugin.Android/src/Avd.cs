namespace TordaTia.Plugin.Android;

// An Android virtual device, as the emulator knows it.
internal sealed record Avd(
    string Name, string DisplayName, string? Abi, string? SystemImage, string? Target,
    int? Width, int? Height, bool IsKeypad = false)
{
    // A one-line summary: keypad, API level, ABI and screen size, where known.
    public string Detail
    {
        get
        {
            List<string> parts = new();
            if (IsKeypad) parts.Add("keypad");
            if (Api is { } api) parts.Add("API " + api);
            if (Abi is { } abi) parts.Add(abi);
            // Size is shown only when both dimensions are known.
            if (Width is { } width && Height is { } height) parts.Add($"{width}×{height}");
            // Empty when nothing is known.
            return string.Join(" · ", parts);
        }
    }

    // The API level, from the target or else from the `android-NN` part of the system image.
    public string? Api
    {
        get
        {
            // Target wins over the system image. Both separators are split because the path may
            // come from either OS.
            string? platform = Target
                ?? SystemImage?.Split('\\', '/').FirstOrDefault(p => p.StartsWith("android-", StringComparison.Ordinal));
            // "android-36" becomes "36"; a target without the prefix is returned unchanged.
            string? api = platform?.Replace("android-", "");
            // A bare "android-" leaves nothing and gives null.
            return api is { Length: > 0 } ? api : null;
        }
    }
}
