using System.Text.Json;

namespace TordaTia.Plugin.DotNet;

/// <summary>
/// What a project's Properties/launchSettings.json sets for a run: the first profile that runs the project itself
/// ("commandName": "Project"), with its environment variables and command-line arguments.
/// </summary>
internal sealed record LaunchProfile(IReadOnlyDictionary<string, string> Environment, string? Arguments)
{
    private static readonly LaunchProfile None = new(new Dictionary<string, string>(), null);

    /// <summary>
    /// Never null: a project without the file, or with one that can't be read, gets an empty profile.
    /// </summary>
    public static LaunchProfile Read(string? projectDirectory)
    {
        var file = Path.Combine(projectDirectory ?? "", "Properties", "launchSettings.json");
        if (!File.Exists(file))
            return None;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (!document.RootElement.TryGetProperty("profiles", out var profiles) || profiles.ValueKind != JsonValueKind.Object)
                return None;
            foreach (var profile in profiles.EnumerateObject().Select(p => p.Value))
            {
                if (profile.ValueKind != JsonValueKind.Object || !profile.TryGetProperty("commandName", out var command) || command.ValueKind != JsonValueKind.String || command.GetString() != "Project")
                    continue;
                var environment = new Dictionary<string, string>();
                if (profile.TryGetProperty("environmentVariables", out var variables) && variables.ValueKind == JsonValueKind.Object)
                    foreach (var variable in variables.EnumerateObject())
                        environment[variable.Name] = variable.Value.ToString();
                return new LaunchProfile(environment, profile.TryGetProperty("commandLineArgs", out var arguments) && arguments.ValueKind == JsonValueKind.String ? arguments.GetString() : null);
            }
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
        }
        return None;
    }
}
