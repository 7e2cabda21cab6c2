/*
 * Describes completion suggestions, the request a provider receives (document, text, offset,
 * optional trigger character) and the provider contract, which names its language ids and trigger
 * characters, none by default.
 */
namespace TordaTia.Sdk;

public sealed record CompletionItem(string Label, CompletionItemKind Kind)
{
    public string? Detail { get; init; }
    public string? Documentation { get; init; }
    public string? InsertText { get; init; }
    public string? FilterText { get; init; }
}

public sealed record CompletionRequest(IDocument Document, string Text, int Offset, string? TriggerCharacter);

public interface ICompletionProvider
{
    IReadOnlyList<string> LanguageIds { get; }

    IReadOnlyList<string> TriggerCharacters => [];

    Task<IReadOnlyList<CompletionItem>> GetCompletionsAsync(
        CompletionRequest request,
        CancellationToken cancellationToken);
}
