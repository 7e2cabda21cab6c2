/*
 * Starts a Visual Basic language server that reads standard input and writes standard output, and
 * provides helpers for it. DocumentSymbols walks a parsed Visual Basic syntax tree recursively and
 * builds nested anonymous objects shaped like LSP DocumentSymbol entries, with ranges produced by
 * Lsp.ToRange. Lsp converts between LSP line/character JSON positions and Roslyn character
 * offsets, and between file URIs and local paths. It also maps Roslyn completion tags to LSP
 * CompletionItemKind numbers.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace TordaTia.VbLanguageServer;

internal static class Program
{
    /// <summary>
    /// Main returns the server's task, so the process keeps running until RunAsync completes.
    /// </summary>
    private static Task Main() => new VbLanguageServer(Console.OpenStandardInput(), Console.OpenStandardOutput()).RunAsync();
}

internal static class DocumentSymbols
{
    /// <summary>
    /// These values follow the LSP SymbolKind numbering, which is what the client receives in each
    /// symbol's kind field.
    /// </summary>
    private const int Module = 2;
    private const int Namespace = 3;
    private const int Class = 5;
    private const int Method = 6;
    private const int Property = 7;
    private const int Field = 8;
    private const int Constructor = 9;
    private const int Enum = 10;
    private const int Interface = 11;
    private const int Constant = 14;
    private const int EnumMember = 22;
    private const int Struct = 23;
    private const int Event = 24;
    private const int Operator = 25;
    /// <summary>
    /// Only the root's direct children are visited here; deeper nesting comes from the recursion
    /// inside namespace and type blocks.
    /// </summary>
    public static object[] For(SyntaxNode root, SourceText text) => Members(root.ChildNodes(), text).ToArray();
    private static IEnumerable<object> Members(IEnumerable<SyntaxNode> nodes, SourceText text)
    {
        foreach (var node in nodes)
        {
            // Case order matters: method blocks are matched before bare method statements, so a
            // member with a body gets its whole block as its range. Bodiless statements, such as
            // interface members or Declare statements, reach the later MethodBaseSyntax case. Any
            // unmatched node yields nothing.
            switch (node)
            {
                case NamespaceBlockSyntax s: yield return Symbol(s.NamespaceStatement.Name.ToString()!, null, Namespace, s, s.NamespaceStatement.Name, text, Members(s.Members, text)); break;
                // The kind is picked from the block's syntax type, and class blocks fall through
                // to Class; for example, "Structure Point" yields kind 23.
                case TypeBlockSyntax s: yield return Symbol(s.BlockStatement.Identifier.ValueText, null, s is ModuleBlockSyntax ? Module : s is InterfaceBlockSyntax ? Interface : s is StructureBlockSyntax ? Struct : Class, s, s.BlockStatement.Identifier, text, Members(s.Members, text)); break;
                // Enum members become leaf children, and any other node inside the enum is
                // ignored.
                case EnumBlockSyntax s: yield return Symbol(s.EnumStatement.Identifier.ValueText, null, Enum, s, s.EnumStatement.Identifier, text, s.Members.OfType<EnumMemberDeclarationSyntax>().Select(m => Symbol(m.Identifier.ValueText, null, EnumMember, m, m.Identifier, text))); break;
                case MethodBlockBaseSyntax s when Declaration(s.BlockStatement, s, text) is { } symbol: yield return symbol; break;
                case PropertyBlockSyntax s: yield return PropertySymbol(s.PropertyStatement, s, text); break;
                case EventBlockSyntax s: yield return Symbol(s.EventStatement.Identifier.ValueText, Type(s.EventStatement.AsClause?.Type), Event, s, s.EventStatement.Identifier, text); break;
                case MethodBaseSyntax s when Declaration(s, s, text) is { } symbol: yield return symbol; break;
                case FieldDeclarationSyntax s:
                    // Const is read once per statement and applied to every name in it, so "Const
                    // A, B As Integer" yields two Constant symbols that share the whole
                    // statement's range.
                    bool constant = s.Modifiers.Any(m => m.IsKind(SyntaxKind.ConstKeyword));
                    foreach (var declarator in s.Declarators)
                        foreach (var identifier in declarator.Names)
                            yield return Symbol(identifier.Identifier.ValueText, Type((declarator.AsClause as SimpleAsClauseSyntax)?.Type), constant ? Constant : Field, s, identifier.Identifier, text);
                    break;
            }
        }
    }
    /// <summary>
    /// Returns null for any other statement kind, which the callers' when-guards treat as "skip
    /// this node". Parameter types are appended to names so overloads stay distinct, for example
    /// "F(Integer, Object)".
    /// </summary>
    private static object? Declaration(MethodBaseSyntax statement, SyntaxNode node, SourceText text) => statement switch
    {
        MethodStatementSyntax s => Symbol(s.Identifier.ValueText + Parameters(s.ParameterList), Type(s.AsClause?.Type), Method, node, s.Identifier, text),
        SubNewStatementSyntax s => Symbol("New" + Parameters(s.ParameterList), null, Constructor, node, s.NewKeyword, text),
        OperatorStatementSyntax s => Symbol("Operator " + s.OperatorToken.ValueText + Parameters(s.ParameterList), Type(s.AsClause?.Type), Operator, node, s.OperatorToken, text),
        PropertyStatementSyntax s => PropertySymbol(s, node, text),
        EventStatementSyntax s => Symbol(s.Identifier.ValueText, Type(s.AsClause?.Type), Event, node, s.Identifier, text),
        DeclareStatementSyntax s => Symbol(s.Identifier.ValueText + Parameters(s.ParameterList), Type(s.AsClause?.Type), Method, node, s.Identifier, text),
        _ => null,
    };
    /// <summary>
    /// Parameters are appended only when present, so a plain property stays "Name" while an indexed
    /// one becomes "Item(Integer)". The type is taken from the As clause or from the object created
    /// by As New.
    /// </summary>
    private static object PropertySymbol(PropertyStatementSyntax property, SyntaxNode node, SourceText text) => Symbol(property.Identifier.ValueText + ((property.ParameterList?.Parameters is { Count: > 0 }) ? Parameters(property.ParameterList) : ""), Type(property.AsClause is SimpleAsClauseSyntax s ? s.Type : (property.AsClause as AsNewClauseSyntax)?.NewExpression is ObjectCreationExpressionSyntax n ? n.Type : null), Property, node, property.Identifier, text);
    /// <summary>
    /// A parameter without an As clause is shown as Object, and a missing list gives "()".
    /// </summary>
    private static string Parameters(ParameterListSyntax? list) => "(" + string.Join(", ", list?.Parameters.Select(p => p.AsClause?.Type.ToString() ?? "Object") ?? []) + ")";
    private static string? Type(TypeSyntax? type) => type?.ToString();
    /// <summary>
    /// The range covers the whole declaration node, while selectionRange covers only its name
    /// token; children is always an array, possibly empty.
    /// </summary>
    private static object Symbol(string name, string? detail, int kind, SyntaxNode node, SyntaxNodeOrToken selection, SourceText text, IEnumerable<object>? children = null) => new
    {
        name,
        detail,
        kind,
        range = Lsp.ToRange(text, node.Span),
        selectionRange = Lsp.ToRange(text, selection.Span),
        children = children?.ToArray() ?? [],
    };
}
internal static class Lsp
{
    public static string ToPath(string uri) => new Uri(uri).LocalPath;
    public static bool IsFile(string uri) => uri.StartsWith("file:", StringComparison.OrdinalIgnoreCase);
    public static string ToUri(string path) => new Uri(path).AbsoluteUri;
    public static int ToPosition(SourceText text, JsonElement position)
    {
        // The line is clamped to the document's lines, and the character is capped at that line's
        // end, which excludes the line break. For example, character 100 on a 10-character line
        // lands at that line's end.
        var line = Math.Clamp(position.GetProperty("line").GetInt32(), 0, text.Lines.Count - 1);
        return Math.Min(text.Lines[line].Start + position.GetProperty("character").GetInt32(), text.Lines[line].End);
    }
    public static TextSpan ToSpan(SourceText text, JsonElement range) => TextSpan.FromBounds(ToPosition(text, range.GetProperty("start")), ToPosition(text, range.GetProperty("end")));
    public static object ToRange(SourceText text, TextSpan span) { var lines = text.Lines.GetLinePositionSpan(span); return new { start = new { line = lines.Start.Line, character = lines.Start.Character }, end = new { line = lines.End.Line, character = lines.End.Character } }; }
    /// <summary>
    /// The first tag with a specific kind wins, so ["Public", "Method"] gives 2; if no tag matches,
    /// the result is 1.
    /// </summary>
    public static int CompletionKind(ImmutableArray<string> tags) => tags.Select(t => t switch { "Method" or "ExtensionMethod" => 2, "Field" => 5, "Local" or "Parameter" or "RangeVariable" => 6, "Class" or "Delegate" => 7, "Interface" => 8, "Module" or "Namespace" => 9, "Property" => 10, "Enum" => 13, "Keyword" => 14, "Snippet" => 15, "EnumMember" => 20, "Constant" => 21, "Structure" => 22, "Event" => 23, "Operator" => 24, "TypeParameter" => 25, _ => 1 }).FirstOrDefault(k => k != 1, 1);
}
