/*
 * Keeps language definitions, lists them, and finds the one for a file path.
 */
namespace TordaTia.Sdk;

public interface ILanguageRegistry
{
    void Register(LanguageDefinition language);
    IReadOnlyList<LanguageDefinition> Languages { get; }
    LanguageDefinition FindForFile(string filePath);
}
