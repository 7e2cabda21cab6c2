/*
 * Suggests JSP completions from the page text and cursor offset alone. Complete first checks
 * whether the nearest '<' before the cursor opens a "<%" block and sends that case to Directive.
 * Otherwise it returns nothing inside an open scriptlet or EL expression, asks
 * AndroidXmlCompletion.Context where the cursor sits in the markup, and answers from the static
 * tables below. Taglib directives are parsed again from the whole text on every request, binding
 * each declared prefix to a tag table through its URI; that list feeds both tag-name and attribute
 * lookup. No state is kept between calls.
 */
using TordaTia.Sdk;

namespace TordaTia.Plugin.Java;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Completion for JavaServer Pages: the jsp-prefixed standard actions and the directives, the
/// JSTL core and formatting tags with their attributes, and HTML tag names. Taglibs declared
/// in the page bind their prefix to a known library through its URI.
/// </summary>
internal sealed partial class JspCompletion : ICompletionProvider
{
    public IReadOnlyList<string> LanguageIds => ["jsp"];

    /// <summary>
    /// '@' lets directive names appear right after "&lt;%@", and ':' lets a prefix's tags appear
    /// right after the colon.
    /// </summary>
    public IReadOnlyList<string> TriggerCharacters => ["<", ":", "@"];

    /// <summary>
    /// The work is synchronous, so the result is wrapped in an already completed task.
    /// </summary>
    public Task<IReadOnlyList<CompletionItem>> GetCompletionsAsync(CompletionRequest request, CancellationToken cancellationToken)
        => Task.FromResult(Complete(request.Text, request.Offset));

    internal static IReadOnlyList<CompletionItem> Complete(string text, int offset)
    {
        // Clamping keeps the slicing and backward searches below in range when the request's
        // offset lies outside the text.
        offset = Math.Clamp(offset, 0, text.Length);
        // The backward search starts at the character just before the cursor, so a '<' typed
        // immediately before it counts; Math.Max keeps offset 0 from giving a negative start.
        var directive = text.LastIndexOf('<', Math.Max(0, offset - 1));
        // "<%", "<%=" and "<%@" all reach Directive, which answers only the "<%@" form.
        if (directive >= 0 && directive + 1 < text.Length && text[directive + 1] == '%')
            return Directive(text, directive, offset);
        // Reached when the latest '<' is not a script opener: in "<% if (a < b) " the comparison's
        // '<' is found first, so InScript is what catches the open scriptlet.
        if (InScript(text, offset)) return [];

        var context = AndroidXmlCompletion.Context(text, offset);
        // An attribute value holding "${" or "#{" is an EL expression, where the fixed value lists
        // do not apply.
        if (context.Value.Contains("${", StringComparison.Ordinal) || context.Value.Contains("#{", StringComparison.Ordinal)) return [];
        var libraries = Taglibs(text);
        switch (context.Kind)
        {
            case AndroidXmlCompletion.Position.ElementName:
                // The pattern is anchored at the cursor by slicing to offset; "<c:fo" gives prefix
                // "c".
                var typed = TypedPrefix().Match(text[..offset]);
                if (typed.Success)
                {
                    var prefix = typed.Groups[1].Value;
                    // An undeclared prefix finds no library, so Tags is null and the list is
                    // empty.
                    var tags = prefix == "jsp"
                        ? Actions.Keys
                        : libraries.FirstOrDefault(l => l.Prefix == prefix).Tags?.Keys ?? [];
                    // Prefix and colon are already typed, so only the tag name is inserted and
                    // filtered while the label keeps the full name. The First in Detail runs only
                    // for an existing tag, which means a library with that prefix was found.
                    return [.. tags.Select(n => new CompletionItem(prefix + ":" + n, CompletionItemKind.Class)
                    {
                        InsertText = n,
                        FilterText = n,
                        Detail = prefix == "jsp" ? "JSP action" : libraries.First(l => l.Prefix == prefix).Library
                    })];
                }
                // With no prefix typed yet, HTML names, every jsp action and the tags of every
                // declared taglib are offered, the latter two with their full prefixed names.
                return
                [
                    .. HtmlElements.Select(e => new CompletionItem(e, CompletionItemKind.Keyword) { Detail = "HTML" }),
                    .. Actions.Keys.Select(a => new CompletionItem("jsp:" + a, CompletionItemKind.Class) { Detail = "JSP action" }),
                    .. libraries.SelectMany(l => l.Tags.Keys.Select(t => new CompletionItem(l.Prefix + ":" + t, CompletionItemKind.Class) { Detail = l.Library }))
                ];
            case AndroidXmlCompletion.Position.AttributeName:
                var attributes = Attributes(context.Element!, libraries);
                if (attributes is null) return [];
                // A null attribute list covers plain HTML elements and tags of undeclared
                // prefixes.
                return [.. attributes.Select(a => new CompletionItem(a, CompletionItemKind.Property) { Detail = context.Element })];
            case AndroidXmlCompletion.Position.AttributeValue:
                // Values are chosen by attribute name alone, whatever the element: "scope" on
                // c:set and on jsp:useBean both offer the same four scopes.
                var values = AttributeValues.GetValueOrDefault(context.Attribute!);
                if (values is null) return [];
                return [.. values.Select(v => new CompletionItem(v, CompletionItemKind.Value) { Detail = context.Attribute })];
            default:
                return [];
        }
    }

    /// <summary>
    /// Resolves "prefix:tag" to its attribute list. It returns null for a name without a colon, an
    /// undeclared prefix or an unknown tag.
    /// </summary>
    private static string[]? Attributes(string element, IReadOnlyList<(string Prefix, string Library, IReadOnlyDictionary<string, string[]> Tags)> libraries)
    {
        var colon = element.IndexOf(':');
        if (colon < 0) return null;
        var (prefix, tag) = (element[..colon], element[(colon + 1)..]);
        // The jsp prefix needs no taglib declaration.
        if (prefix == "jsp") return Actions.GetValueOrDefault(tag);
        // FirstOrDefault on the tuple list yields a default tuple whose Tags is null when no
        // prefix matches; if a prefix is declared twice, the first declaration wins.
        var tags = libraries.FirstOrDefault(l => l.Prefix == prefix).Tags;
        return tags is null ? null : tags.GetValueOrDefault(tag);
    }

    /// <summary>
    /// Handles the cursor after a "&lt;%": directive names first, then a directive's attributes and
    /// their values.
    /// </summary>
    private static IReadOnlyList<CompletionItem> Directive(string text, int open, int offset)
    {
        var partial = text[open..offset];
        // A "%>" before the cursor means the block is already closed; scriptlets and expressions
        // start without "<%@" and get nothing.
        if (partial.Contains("%>", StringComparison.Ordinal) || !partial.StartsWith("<%@", StringComparison.Ordinal))
            return [];
        var start = DirectiveStart().Match(partial);
        // A match covering all of partial means the cursor is still on the name, as in "<%@ pa" or
        // "<%@ ", so the directive names are listed.
        if (start.Success && start.Length == partial.Length)
            return [.. Directives.Keys.Select(d => new CompletionItem(d, CompletionItemKind.Keyword) { Detail = "directive" })];
        // For "<%@ taglib pre" group 1 is "taglib".
        var name = DirectiveStart().Match(partial).Groups[1].Value;
        // Removing the two characters after '<' turns "<%@ taglib pre" into "< taglib pre" so the
        // markup helper can read the directive like an element; offset moves back by the same two
        // and stays past the '<' because partial starts with "<%@".
        var context = AndroidXmlCompletion.Context(text.Remove(open + 1, 2), offset - 2);
        // An unknown directive name gives no attribute names, but values are still looked up by
        // attribute name.
        return context.Kind == AndroidXmlCompletion.Position.AttributeName && Directives.GetValueOrDefault(name) is { } attributes
            ? [.. attributes.Select(a => new CompletionItem(a, CompletionItemKind.Property) { Detail = name })]
            : context.Kind == AndroidXmlCompletion.Position.AttributeValue && AttributeValues.GetValueOrDefault(context.Attribute!) is { } values
            ? [.. values.Select(v => new CompletionItem(v, CompletionItemKind.Value) { Detail = context.Attribute })]
            : [];
    }

    /// <summary>
    /// True when the cursor lies in a "&lt;%" block or an EL expression that is not closed before
    /// the cursor.
    /// </summary>
    private static bool InScript(string text, int offset)
    {
        var scriptlet = text.LastIndexOf("<%", Math.Max(0, offset - 1), StringComparison.Ordinal);
        // The count limits the "%>" search to the span between the opener and the cursor.
        if (scriptlet >= 0 && text.IndexOf("%>", scriptlet, offset - scriptlet, StringComparison.Ordinal) < 0) return true;
        // Max picks the later of the two EL openers, -1 when neither occurs.
        var expression = Math.Max(text.LastIndexOf("${", Math.Max(0, offset - 1), StringComparison.Ordinal),
            text.LastIndexOf("#{", Math.Max(0, offset - 1), StringComparison.Ordinal));
        // A '}' between opener and cursor closes it: in "${a} <" the cursor is outside.
        return expression >= 0 && text.IndexOf('}', expression, offset - expression) < 0;
    }

    /// <summary>
    /// Each entry binds a declared prefix to its URI, kept as the Library text shown in Detail, and
    /// the tag table for that URI.
    /// </summary>
    internal static List<(string Prefix, string Library, IReadOnlyDictionary<string, string[]> Tags)> Taglibs(string text)
    {
        List<(string, string, IReadOnlyDictionary<string, string[]>)> result = [];
        foreach (Match directive in TaglibDirective().Matches(text))
        {
            // Attributes are keyed by name so the order inside the directive does not matter.
            var attributes = DirectiveAttribute().Matches(directive.Value).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // A taglib without a non-empty prefix is skipped.
            if (attributes.GetValueOrDefault("prefix") is not { Length: > 0 } prefix) continue;
            // Only URIs listed in Libraries bind; a taglib with tagdir or an unknown URI adds no
            // entry.
            if (attributes.GetValueOrDefault("uri") is { } uri && Libraries.TryGetValue(uri, out var tags))
                result.Add((prefix, uri, tags));
        }
        return result;
    }

    /// <summary>
    /// Group 1 may be empty when nothing follows "&lt;%@" but whitespace.
    /// </summary>
    [GeneratedRegex("^<%@\\s*(\\w*)")] private static partial Regex DirectiveStart();
    /// <summary>
    /// Group 1 is the prefix; the partial tag name after the colon may be empty.
    /// </summary>
    [GeneratedRegex("<([\\w-]+):[\\w-]*$")] private static partial Regex TypedPrefix();
    /// <summary>
    /// Singleline lets a directive span lines. The lazy match stops at the first "%&gt;" and
    /// never runs past another "&lt;%".
    /// </summary>
    [GeneratedRegex("<%@\\s*taglib\\b(?:(?!<%).)*?%>", RegexOptions.Singleline)] private static partial Regex TaglibDirective();
    /// <summary>
    /// Group 1 is the attribute name and group 2 the value in single or double quotes; a value
    /// holding either quote character does not match.
    /// </summary>
    [GeneratedRegex("(\\w+)\\s*=\\s*[\"']([^\"']*)[\"']")] private static partial Regex DirectiveAttribute();

    /// <summary>
    /// Offered only while no prefix is typed; they have no attribute lists.
    /// </summary>
    private static readonly string[] HtmlElements =
    [
        "a", "abbr", "address", "article", "aside", "audio", "b", "blockquote", "body", "br",
        "button", "canvas", "caption", "code", "col", "colgroup", "datalist", "dd", "details",
        "dialog", "div", "dl", "dt", "em", "fieldset", "figcaption", "figure", "footer", "form",
        "h1", "h2", "h3", "h4", "h5", "h6", "head", "header", "hr", "html", "i", "iframe",
        "img", "input", "label", "legend", "li", "link", "main", "meta", "nav", "noscript",
        "ol", "optgroup", "option", "output", "p", "picture", "pre", "progress", "script",
        "section", "select", "small", "source", "span", "strong", "style", "sub", "summary",
        "sup", "table", "tbody", "td", "template", "textarea", "tfoot", "th", "thead", "time",
        "title", "tr", "ul", "video"
    ];

    /// <summary>
    /// Keyed by the name after "jsp:"; an empty array means the action takes no attributes.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Actions = new Dictionary<string, string[]>
    {
        ["include"] = ["page", "flush"],
        ["forward"] = ["page"],
        ["param"] = ["name", "value"],
        ["useBean"] = ["id", "class", "type", "scope", "beanName"],
        ["setProperty"] = ["name", "property", "value", "param"],
        ["getProperty"] = ["name", "property"],
        ["attribute"] = ["name", "trim", "omit"],
        ["body"] = [],
        ["element"] = ["name"],
        ["text"] = [],
        ["doBody"] = ["var", "varReader", "scope"],
        ["invoke"] = ["fragment", "var", "varReader", "scope"]
    };

    private static readonly IReadOnlyDictionary<string, string[]> CoreTags = new Dictionary<string, string[]>
    {
        ["out"] = ["value", "default", "escapeXml"],
        ["set"] = ["var", "value", "scope", "target", "property"],
        ["remove"] = ["var", "scope"],
        ["if"] = ["test", "var", "scope"],
        ["choose"] = [],
        ["when"] = ["test"],
        ["otherwise"] = [],
        ["forEach"] = ["items", "var", "varStatus", "begin", "end", "step"],
        ["forTokens"] = ["items", "delims", "var", "varStatus", "begin", "end", "step"],
        ["url"] = ["value", "var", "scope", "context"],
        ["param"] = ["name", "value"],
        ["import"] = ["url", "var", "scope", "varReader", "context", "charEncoding"],
        ["redirect"] = ["url", "context"],
        ["catch"] = ["var"]
    };

    /// <summary>
    /// "param" also exists in CoreTags with other attributes, and the prefix decides which table
    /// answers.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> FmtTags = new Dictionary<string, string[]>
    {
        ["message"] = ["key", "bundle", "var", "scope"],
        ["param"] = ["value"],
        ["bundle"] = ["basename", "prefix"],
        ["setBundle"] = ["basename", "var", "scope"],
        ["setLocale"] = ["value", "variant", "scope"],
        ["formatNumber"] = ["value", "type", "pattern", "currencyCode", "currencySymbol", "groupingUsed",
            "maxIntegerDigits", "minIntegerDigits", "maxFractionDigits", "minFractionDigits", "var", "scope"],
        ["parseNumber"] = ["value", "type", "pattern", "parseLocale", "integerOnly", "var", "scope"],
        ["formatDate"] = ["value", "type", "dateStyle", "timeStyle", "pattern", "timeZone", "var", "scope"],
        ["parseDate"] = ["value", "type", "dateStyle", "timeStyle", "pattern", "timeZone", "parseLocale", "var", "scope"],
        ["timeZone"] = ["value"],
        ["setTimeZone"] = ["value", "var", "scope"],
        ["requestEncoding"] = ["value"]
    };

    /// <summary>
    /// Three URI spellings per library map to one shared table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string[]>> Libraries = new Dictionary<string, IReadOnlyDictionary<string, string[]>>
    {
        ["jakarta.tags.core"] = CoreTags,
        ["http://xmlns.jcp.org/jsp/jstl/core"] = CoreTags,
        ["http://java.sun.com/jsp/jstl/core"] = CoreTags,
        ["jakarta.tags.fmt"] = FmtTags,
        ["http://xmlns.jcp.org/jsp/jstl/fmt"] = FmtTags,
        ["http://java.sun.com/jsp/jstl/fmt"] = FmtTags
    };

    /// <summary>
    /// Keyed by the word after "&lt;%@"; the arrays list the attribute names offered inside that
    /// directive.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> Directives = new Dictionary<string, string[]>
    {
        ["page"] = ["contentType", "pageEncoding", "import", "session", "buffer", "autoFlush",
            "isThreadSafe", "info", "errorPage", "isErrorPage", "isELIgnored", "trimDirectiveWhitespaces",
            "language", "extends"],
        ["include"] = ["file"],
        ["taglib"] = ["prefix", "uri", "tagdir"]
    };

    /// <summary>
    /// The "uri" list also offers functions, xml and sql URIs, which have no table in Libraries and
    /// so bring no tag completions once declared.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> AttributeValues = new Dictionary<string, string[]>
    {
        ["uri"] = ["jakarta.tags.core", "jakarta.tags.fmt", "jakarta.tags.functions", "jakarta.tags.xml", "jakarta.tags.sql"],
        ["scope"] = ["page", "request", "session", "application"],
        ["contentType"] = ["text/html;charset=UTF-8", "application/json;charset=UTF-8", "text/plain;charset=UTF-8"],
        ["pageEncoding"] = ["UTF-8"],
        ["language"] = ["java"],
        ["escapeXml"] = ["true", "false"],
        ["session"] = ["true", "false"],
        ["autoFlush"] = ["true", "false"],
        ["isErrorPage"] = ["true", "false"],
        ["isELIgnored"] = ["true", "false"],
        ["isThreadSafe"] = ["true", "false"],
        ["trimDirectiveWhitespaces"] = ["true", "false"],
        ["flush"] = ["true", "false"]
    };
}
