using System.Text.Json;
using System.Text.Json.Serialization;

namespace TordaTia.Core;

/// <summary>
/// Loaded is position zero, so it is the default value.
/// </summary>
public enum PluginState
{
    Loaded,
    Disabled,
    Failed,
    SafeMode,
}

/// <summary>
/// Numbered by position; reordering changes stored numbers.
/// </summary>
public enum PendingKind
{
    Install,
    Remove,
}
