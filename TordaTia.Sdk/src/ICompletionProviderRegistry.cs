/*
 * Takes completion providers by Register, with no member that lists them back.
 */
namespace TordaTia.Sdk;

public interface ICompletionProviderRegistry
{
    void Register(ICompletionProvider provider);
}
