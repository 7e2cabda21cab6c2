/*
 * Builds Visual Basic declaration text for symbols known only from metadata, so an editor can open
 * a document for them. Locate climbs from a symbol to its outermost type and builds a vbmeta URI
 * from that type's assembly, namespace and metadata name. It then regenerates that type's whole
 * text with Generate, caches it under the URI and returns where the symbol's declaration starts.
 * Text can serve a URI only after Locate has cached it, and returns null before that. Generate
 * records each declaration's position as it writes, and Summary turns XML doc comments into
 * one-line summaries.
 */
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace TordaTia.VbLanguageServer;

/// <summary>
/// Declarations synthesised from symbol metadata, for symbols that have no source in the workspace.
/// A <c>vbmeta:///</c> URI escapes its container and name separately because <see cref="Uri.EscapeDataString"/> escapes
/// the <c>/</c> separators between the namespace folders.
/// </summary>
internal sealed class MetadataSource
{
    public const string Scheme = "vbmeta";

    /// <summary>
    /// Used for every declaration line and for base and interface lists, so members render with
    /// modifiers, accessibility, parameters, defaults and constant values rather than as bare
    /// names.
    /// </summary>
    private static readonly SymbolDisplayFormat Declaration = new(
        genericsOptions: SymbolDisplayGenericsOptions.IncludeTypeParameters | SymbolDisplayGenericsOptions.IncludeTypeConstraints | SymbolDisplayGenericsOptions.IncludeVariance,
        memberOptions: SymbolDisplayMemberOptions.IncludeParameters | SymbolDisplayMemberOptions.IncludeType | SymbolDisplayMemberOptions.IncludeModifiers | SymbolDisplayMemberOptions.IncludeAccessibility | SymbolDisplayMemberOptions.IncludeConstantValue | SymbolDisplayMemberOptions.IncludeRef,
        parameterOptions: SymbolDisplayParameterOptions.IncludeName | SymbolDisplayParameterOptions.IncludeType | SymbolDisplayParameterOptions.IncludeDefaultValue | SymbolDisplayParameterOptions.IncludeOptionalBrackets | SymbolDisplayParameterOptions.IncludeModifiers | SymbolDisplayParameterOptions.IncludeExtensionThis,
        kindOptions: SymbolDisplayKindOptions.IncludeTypeKeyword | SymbolDisplayKindOptions.IncludeMemberKeyword,
        miscellaneousOptions: SymbolDisplayMiscellaneousOptions.EscapeKeywordIdentifiers | SymbolDisplayMiscellaneousOptions.UseSpecialTypes);

    /// <summary>
    /// Shared across calls, so every access locks on this dictionary. Each Locate overwrites its
    /// entry, and no entry is ever removed.
    /// </summary>
    private readonly Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    /// <summary>The synthesised text for a <c>vbmeta:///</c> URI.</summary>
    public string? Text(string uri)
    {
        lock (_texts) { return _texts.GetValueOrDefault(uri); }
    }

    /// <summary>
    /// The URI of the part of the metadata reconstruction that declares <paramref name="symbol"/> and the (line, column) at which it
    /// starts, or null when the symbol is neither a type nor a member of one.
    /// </summary>
    public (string Uri, int Line, int Column)? Locate(ISymbol symbol)
    {
        // A type stands for itself and a member uses its containing type. A namespace or any other
        // symbol without a containing type yields null.
        var type = symbol as INamedTypeSymbol ?? symbol.ContainingType;
        // Nested types are written inside their outermost type, so each top-level type gets one
        // document.
        while (type?.ContainingType is not null) { type = type.ContainingType; }
        if (type is null) { return null; }
        // Maps a constructed generic such as List(Of Integer) back to List(Of T), so every
        // construction shares one URI and one text.
        type = type.OriginalDefinition;

        // Namespace dots become folders: System.Collections.Generic gives
        // "System/Collections/Generic/". The global namespace gives an empty string.
        var directory = type.ContainingNamespace is { IsGlobalNamespace: false } ns ? ns.ToDisplayString().Replace('.', '/') + "/" : "";
        var uri = $"{Scheme}:///" + Uri.EscapeDataString(type.ContainingAssembly?.Name ?? "metadata") + $"/{directory}{Uri.EscapeDataString(type.MetadataName)}.vb";
        // The text is regenerated on every call and replaces any cached copy.
        var (result, lines) = Generate(type);
        lock (_texts) { _texts[uri] = result; }

        // Falls back from the symbol's own declaration to its top-level type's declaration, then
        // to the file start. A private member, which Generate leaves out, therefore lands on its
        // type.
        var key = symbol.OriginalDefinition;
        return lines.TryGetValue(key, out var inType) ? (uri, inType.Line, inType.Column)
            : lines.TryGetValue(type, out var inFile) ? (uri, inFile.Line, inFile.Column)
            : (uri, 0, 0);
    }

    /// <summary>
    /// The declaration of a top-level type, with its nested types and visible members, and the position at which each
    /// declaration starts.
    /// </summary>
    private static (string Text, Dictionary<ISymbol, (int Line, int Column)> Lines) Generate(INamedTypeSymbol type)
    {
        var text = new StringBuilder();
        var lines = new Dictionary<ISymbol, (int Line, int Column)>(SymbolEqualityComparer.Default);
        var line = 0;
        // Each call writes exactly one line ending in '\n', so the recorded line is zero-based and
        // the recorded column is the indentation of four spaces per level.
        void appendLine(string value, int indent = 0, ISymbol? declares = null)
        {
            if (declares is not null) { lines[declares] = (line, indent * 4); }
            text.Append(' ', indent * 4).Append(value).Append('\n');
            line++;
        }

        appendLine("' " + (type.ContainingAssembly?.Identity.GetDisplayName() ?? "metadata"));
        appendLine("' Declarations from the assembly's metadata.");
        appendLine("");

        var depth = 0;
        // A type inside a namespace is indented one level and later closed with End Namespace.
        if (type.ContainingNamespace is { IsGlobalNamespace: false } ns)
        {
            appendLine("Namespace " + ns.ToDisplayString());
            depth = 1;
        }

        void declare(INamedTypeSymbol current, int depth)
        {
            // The summary is written before the declaration, so the recorded position points at
            // the declaration line, not at its doc comment.
            appendSummary(current, depth);
            appendLine(current.ToDisplayString(Declaration), depth, declares: current);

            // A delegate is its one-line signature, with no members and no End statement.
            if (current.TypeKind == TypeKind.Delegate) { return; }
            // Only classes get Inherits, and only when the base is not Object. Structures, enums
            // and delegates have implied bases.
            if (current.BaseType is { SpecialType: not (SpecialType.System_Object or SpecialType.System_Enum or SpecialType.System_MulticastDelegate or SpecialType.System_ValueType) } baseType
                && current.TypeKind == TypeKind.Class)
                appendLine("Inherits " + baseType.ToDisplayString(Declaration), depth + 1);
            // Interfaces list their base interfaces with Inherits, while other types use
            // Implements.
            if (!current.Interfaces.IsEmpty)
                appendLine((current.TypeKind == TypeKind.Interface ? "Inherits" : "Implements") + " "
                    + string.Join(", ", current.Interfaces.Select(i => i.ToDisplayString(Declaration))), depth + 1);

            // Keeps public, protected and protected-or-internal members that are explicitly
            // declared. Accessors and static constructors are dropped. The rest are ordered
            // fields, constructors, properties, events, other methods, then everything else such
            // as nested types, each group sorted by ordinal name.
            foreach (var member in current.GetMembers()
                .Where(m => m.DeclaredAccessibility is Accessibility.Public or Accessibility.Protected or Accessibility.ProtectedOrInternal
                    && !m.IsImplicitlyDeclared)
                .Where(m => m is not IMethodSymbol { MethodKind: MethodKind.PropertyGet or MethodKind.PropertySet or MethodKind.EventAdd
                    or MethodKind.EventRemove or MethodKind.EventRaise or MethodKind.StaticConstructor })
                .OrderBy(m => m is IFieldSymbol ? 0 : m is IMethodSymbol { MethodKind: MethodKind.Constructor } ? 1 : m is IPropertySymbol ? 2 : m is IEventSymbol ? 3 : m is IMethodSymbol ? 4 : 5)
                .ThenBy(m => m.Name, StringComparer.Ordinal)
                .ToList())
            {
                // A nested type gets a blank line and is written recursively one level deeper,
                // with its own End line.
                if (member is INamedTypeSymbol nested) { appendLine("", depth + 1); declare(nested, depth + 1); continue; }
                appendSummary(member, depth + 1);
                appendLine(member.ToDisplayString(Declaration), depth + 1, declares: member);
            }

            appendLine("End " + current.TypeKind switch
            {
                TypeKind.Interface => "Interface",
                TypeKind.Struct => "Structure",
                TypeKind.Enum => "Enum",
                TypeKind.Module => "Module",
                _ => "Class",
            }, depth);
        }

        void appendSummary(ISymbol symbol, int depth)
        {
            var text = Summary(symbol);
            if (text is null) { return; }
            appendLine($"''' <summary>{text}</summary>", depth);
        }

        declare(type, depth);

        if (depth > 0) { appendLine("End Namespace"); }

        return (text.ToString(), lines);
    }

    /// <summary>
    /// A symbol's documentation summary as one line of plain text, or null when it has none.
    /// </summary>
    private static string? Summary(ISymbol symbol)
    {
        var xml = symbol.GetDocumentationCommentXml();
        if (string.IsNullOrWhiteSpace(xml)) { return null; }

        try
        {
            var summary = XElement.Parse(xml).Element("summary");
            if (summary is null) { return null; }

            // The list is copied first because ReplaceWith changes the tree being enumerated.
            foreach (var reference in summary.Descendants().Where(e => e.Attribute("cref") is not null || e.Attribute("langword") is not null).ToList())
            {
                // A cref such as "T:System.Collections.Generic.List`1" becomes "List`1", and a
                // langword of "null" becomes "null".
                var label = reference.Attribute("cref") is { } cref ? cref.Value.Split(':', 2)[^1].Split('.')[^1]
                    : (string?)reference.Attribute("langword") ?? "";
                reference.ReplaceWith(label);
            }

            // A null separator splits on whitespace, so line breaks and indentation inside the
            // summary collapse to single spaces.
            var text = string.Join(" ", summary.Value.Split((string[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return text.Length == 0 ? null : text;
        }
        catch (XmlException) { return null; }
    }
}
