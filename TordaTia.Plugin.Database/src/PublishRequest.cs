namespace TordaTia.Plugin.Database;

/// <summary>Where and how to publish, and whether the sql should only be scripted.</summary>
internal sealed record PublishRequest(DeploymentTarget? Target, PublishOptions Options, string ScriptName, bool GenerateScript);
