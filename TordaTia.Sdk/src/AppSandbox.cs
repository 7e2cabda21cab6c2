namespace TordaTia.Sdk;

// Detects whether this process runs under the macOS App Sandbox.
public static class AppSandbox
{
    // App Sandbox sets this variable on every process it confines, so its
    // presence means the sandbox is active.
    public const string ContainerVariable = "APP_SANDBOX_CONTAINER_ID";

    // True only on macOS, and only when the container id is present.
    public static bool Detect(bool macOS, string container) =>
        macOS && !string.IsNullOrEmpty(container);

    // Resolved once per process: the inputs never change for its lifetime.
    public static bool IsActive { get; } = Detect(
        OperatingSystem.IsMacOS(),
        Environment.GetEnvironmentVariable(ContainerVariable));
}
