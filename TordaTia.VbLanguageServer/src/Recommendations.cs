/*
 * Answers completion, completion-description and hover requests for a Roslyn document by handing
 * each to the language's own service when one is registered, else building the answer from
 * symbols. In the fallback, CompletionsAsync stores each item's signature-and-summary text in the
 * item's properties, and DescriptionAsync reads it back from there. Summary flattens a symbol's
 * documentation summary to one line and feeds both those descriptions and the hover.
 */
using System.Collections.Immutable;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.QuickInfo;
using Microsoft.CodeAnalysis.Recommendations;
using Microsoft.CodeAnalysis.Tags;
using Microsoft.CodeAnalysis.Text;

namespace TordaTia.VbLanguageServer;

/// <summary>
/// Completion and hover through Roslyn's CompletionService and QuickInfoService when the language
/// has them. Visual Basic's editing features are published only in an older line than the
/// workspace, so for Visual Basic the answers are made from the workspace's Recommender and
/// symbol lookup instead.
/// </summary>
internal static class Recommendations
{
    /// <summary>
    /// The property key joining the fallback's completion items to DescriptionAsync; both sides
    /// must use this same key.
    /// </summary>
    private const string DescriptionKey = "description";

    public static async Task<CompletionList> CompletionsAsync(Document document, int position, CancellationToken cancellationToken)
    {
        if (CompletionService.GetService(document) is { } service)
        {
            return await service.GetCompletionsAsync(document, position, cancellationToken: cancellationToken);
        }

        // The replaced span is the identifier typed so far, ending at the caret.
        var text = await document.GetTextAsync(cancellationToken);
        // Walking back over letters, digits and underscores: in "x = Cou" with the caret at 7,
        // start stops at 4, giving the span [4, 7) over "Cou".
        var start = position;
        while (start > 0 && (char.IsLetterOrDigit(text[start - 1]) || text[start - 1] == '_'))
        {
            start--;
        }

        // Symbols that can't be referenced by name are dropped below, and names are grouped
        // ignoring case, so "Count" and "count" become a single item.
        var symbols = await Recommender.GetRecommendedSymbolsAtPositionAsync(document, position, cancellationToken: cancellationToken);
        // Overloads share one item, described by the first of them.
        var items = symbols
            .Where(s => s.CanBeReferencedByName)
            .GroupBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => CompletionItem.Create(
                g.First().Name,
                properties: ImmutableDictionary<string, string>.Empty.Add(DescriptionKey, Description(g.First())),
                tags: [Tag(g.First())]))
            .ToImmutableArray();
        // An empty symbol set still yields a list, with no items, over the typed span.
        return CompletionList.Create(TextSpan.FromBounds(start, position), items);
    }

    public static async Task<CompletionDescription?> DescriptionAsync(Document document, CompletionItem item, CancellationToken cancellationToken)
    {
        if (CompletionService.GetService(document) is { } service)
        {
            return await service.GetDescriptionAsync(document, item, cancellationToken);
        }

        // An item without the key gets null rather than an empty description.
        return item.Properties.TryGetValue(DescriptionKey, out var description) ? CompletionDescription.FromText(description) : null;
    }

    public static async Task<QuickInfoItem?> QuickInfoAsync(Document document, int position, CancellationToken cancellationToken)
    {
        if (QuickInfoService.GetService(document) is { } service)
        {
            return await service.GetQuickInfoAsync(document, position, cancellationToken);
        }

        // When nothing at the caret resolves to a symbol, there is no hover.
        if (await SymbolFinder.FindSymbolAtPositionAsync(document, position, cancellationToken) is not { } symbol)
        {
            return null;
        }

        var root = await document.GetSyntaxRootAsync(cancellationToken);
        // The first section always holds the minimally qualified signature; a documentation
        // section follows only when the summary is non-empty.
        var sections = ImmutableArray.Create(QuickInfoSection.Create(QuickInfoSectionKinds.Description, [new TaggedText(TextTags.Text, symbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat))]));
        if (Summary(symbol) is { Length: > 0 } summary)
        {
            sections = sections.Add(QuickInfoSection.Create(QuickInfoSectionKinds.DocumentationComments, [new TaggedText(TextTags.Text, summary)]));
        }

        // The hover covers the token under the caret; root! relies on the document having a syntax
        // tree.
        return QuickInfoItem.Create(root!.FindToken(position).Span, sections: sections);
    }

    /// <summary>
    /// The symbol's signature on the first line, its documentation summary after it.
    /// </summary>
    private static string Description(ISymbol symbol) => symbol.ToDisplayString(SymbolDisplayFormat.MinimallyQualifiedFormat) + (Summary(symbol) is { Length: > 0 } summary ? "\n" + summary : "");

    private static string? Summary(ISymbol symbol)
    {
        try
        {
            // Only the summary element's text is kept, with every whitespace run, line breaks
            // included, collapsed to one space: "Gets\n    the  count" becomes "Gets the count".
            // XML without a summary gives an empty string, which callers treat as no summary.
            return symbol.GetDocumentationCommentXml() is { Length: > 0 } xml
                ? string.Join(" ", (XElement.Parse(xml).Element("summary")?.Value ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                : null;
        }
        catch (System.Xml.XmlException)
        {
            // Malformed documentation XML gives no summary instead of failing the request.
            return null;
        }
    }

    /// <summary>
    /// Arms are tried in order, so the narrower patterns (structure, extension method, enum member,
    /// constant) must stay above the general arm for the same symbol type; any symbol no arm
    /// matches is tagged as a keyword.
    /// </summary>
    private static string Tag(ISymbol symbol) => symbol switch
    {
        INamespaceSymbol => WellKnownTags.Namespace,
        INamedTypeSymbol { TypeKind: TypeKind.Structure } => WellKnownTags.Structure,
        INamedTypeSymbol { TypeKind: TypeKind.Interface } => WellKnownTags.Interface,
        INamedTypeSymbol { TypeKind: TypeKind.Enum } => WellKnownTags.Enum,
        INamedTypeSymbol { TypeKind: TypeKind.Delegate } => WellKnownTags.Delegate,
        INamedTypeSymbol { TypeKind: TypeKind.Module } => WellKnownTags.Module,
        INamedTypeSymbol => WellKnownTags.Class,
        IMethodSymbol { IsExtensionMethod: true } => WellKnownTags.ExtensionMethod,
        IMethodSymbol => WellKnownTags.Method,
        IPropertySymbol => WellKnownTags.Property,
        IFieldSymbol { ContainingType.TypeKind: TypeKind.Enum } => WellKnownTags.EnumMember,
        IFieldSymbol { IsConst: true } => WellKnownTags.Constant,
        IFieldSymbol => WellKnownTags.Field,
        IEventSymbol => WellKnownTags.Event,
        ILocalSymbol => WellKnownTags.Local,
        IParameterSymbol => WellKnownTags.Parameter,
        ITypeParameterSymbol => WellKnownTags.TypeParameter,
        IRangeVariableSymbol => WellKnownTags.RangeVariable,
        _ => WellKnownTags.Keyword,
    };
}
