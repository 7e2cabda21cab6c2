namespace TordaTia.Plugin.Node;

/// <summary>Тест-фреймворк проекта, выбранный по зависимостям package.json.</summary>
internal enum NodeTestFramework
{
    /// <summary>
    /// This enum only names the choice and holds no detection logic.
    /// </summary>
    Vitest,
    Jest,
    Node,      // встроенный node:test runner
    Angular,
}
