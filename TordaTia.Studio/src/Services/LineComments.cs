/*
 * Maps TextMate scope names to the text that starts a line comment. The grouped table below is
 * flattened once into a dictionary keyed by scope. ForScope looks a scope up there and gives null
 * for a null or unlisted scope, while Scopes exposes every key.
 */
namespace TordaTia.Studio.Services;

/// <summary>
/// Which marker toggles a line comment, by the TextMate scope of the language.
/// </summary>
static class LineComments
{
    /// <summary>The line-comment marker for <paramref name="scope"/>, or null.</summary>
    public static string? ForScope(string? scope)
        => scope is not null && ByScope.GetValueOrDefault(scope) is var marker ? marker : null;

    /// <summary>
    /// Every scope that the table gives a marker for.
    /// </summary>
    internal static IEnumerable<string> Scopes => ByScope.Keys;

    /// <summary>
    /// Pairs each scope with its group's marker. A scope listed twice across groups makes
    /// ToDictionary throw, so each scope may appear only once. Keys compare ordinally, so
    /// "Source.cs" does not find "source.cs".
    /// </summary>
    private static Dictionary<string, string> Build(params (string Marker, string[] Scopes)[] groups)
        => groups.SelectMany(g => g.Scopes, (g, scope) => (scope, g.Marker))
            .ToDictionary(p => p.scope, p => p.Marker, StringComparer.Ordinal);

    /// <summary>
    /// A marker may be longer than one character, such as "REM" for batch files, and is returned as
    /// the whole string.
    /// </summary>
    private static readonly Dictionary<string, string> ByScope = Build(
        ("//", [
            "source.c", "source.cpp", "source.cs", "source.css.less", "source.css.scss",
            "source.cuda-cpp", "source.dart", "source.fsharp", "source.go", "source.groovy",
            "source.hlsl", "source.java", "source.js", "source.js.jsx", "source.json.comments",
            "source.objc", "source.objcpp", "source.pascal", "source.php", "source.rust",
            "source.shaderlab", "source.swift", "source.ts", "source.tsx", "source.typst",
            "source.typst-code", "text.pug",
        ]),
        ("#", [
            "source.coffee", "source.dockerfile", "source.ignore", "source.julia",
            "source.makefile", "source.perl", "source.perl.6", "source.powershell",
            "source.python", "source.r", "source.ruby", "source.shell", "source.yaml",
        ]),
        (";", ["source.clojure", "source.ini", "source.x86asm"]),
        ("--", ["source.lua", "source.sql"]),
        ("'", ["source.asp.vb.net"]),
        ("%", ["text.bibtex", "text.tex", "text.tex.latex"]),
        ("REM", ["source.batchfile"]));
}
