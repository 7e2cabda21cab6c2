using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using TextMateSharp.Grammars;
using TextMateSharp.Internal.Grammars.Reader;
using TextMateSharp.Internal.Types;
using TextMateSharp.Registry;
using TextMateSharp.Themes;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>The TextMate grammar a document is coloured with, and the name shown for it.</summary>
internal sealed record HighlightingChoice(string Scope, string DisplayName);

/// <summary>
/// The grammars and colour theme every editor's TextMate installation reads: the grammars
/// TextMateSharp ships, plus the ones languages bring of their own; the theme follows the
/// app's light or dark variant.
/// </summary>
internal sealed class SyntaxHighlighting : IRegistryOptions
{
    private readonly RegistryOptions _builtIn = new(ThemeName.DarkPlus);
    /// <summary>Grammars the languages brought, by scope; read by the tokenizers off the UI thread.</summary>
    private readonly ConcurrentDictionary<string, IRawGrammar> _own = new(StringComparer.Ordinal);
    private readonly Dictionary<string, IBrush> _brushes = new(StringComparer.OrdinalIgnoreCase);
    private Theme? _matcher;

    public SyntaxHighlighting()
    {
        var app = Application.Current;
        Theme = _builtIn.LoadTheme(ThemeFor(app?.ActualThemeVariant));
        if (app is not null)
            app.ActualThemeVariantChanged += (_, _) => SetTheme(ThemeFor(app.ActualThemeVariant));
    }

    /// <summary>The colour theme the editors use now.</summary>
    public IRawTheme Theme { get; private set; }

    /// <summary>Raised after <see cref="Theme"/> changed.</summary>
    public event Action? ThemeChanged;

    private static ThemeName ThemeFor(ThemeVariant? variant) =>
        variant == ThemeVariant.Light ? ThemeName.LightPlus : ThemeName.DarkPlus;

    private void SetTheme(ThemeName name)
    {
        Theme = _builtIn.LoadTheme(name);
        _matcher = null;
        _brushes.Clear();
        ThemeChanged?.Invoke();
    }

    /// <summary>
    /// The grammar for a document: the language's own TextMate grammar or scope, else the grammar
    /// TextMateSharp has for the file's extension. Null where there is none, and for a language that
    /// colours itself through a highlighting definition instead.
    /// </summary>
    public HighlightingChoice? Resolve(LanguageDefinition? language, string? path)
    {
        if (language?.TextMateScope is { } scope)
        {
            if (language.TextMateGrammar is { } open && !_own.ContainsKey(scope))
            {
                try
                {
                    using var reader = new StreamReader(open());
                    _own[scope] = GrammarReader.ReadGrammarSync(reader);
                }
                catch (Exception ex)
                {
                    Log.Write($"The TextMate grammar of '{language.Id}' couldn't be read: {ex.Message}");
                }
            }

            if (_own.ContainsKey(scope) || HasBuiltIn(scope))
                return new HighlightingChoice(scope, language.DisplayName);
        }

        if (language is { HighlightingDefinition: not null } or { Highlighting: not null })
            return null;

        if (path is null || Path.GetExtension(path) is not { Length: > 0 } extension ||
            _builtIn.GetLanguageByExtension(extension.ToLowerInvariant()) is not { Id: { Length: > 0 } id } found ||
            _builtIn.GetScopeByLanguageId(id) is not { Length: > 0 } builtInScope)
            return null;

        return new HighlightingChoice(builtInScope, language?.DisplayName ?? found.Aliases?.FirstOrDefault() ?? id);
    }

    private bool HasBuiltIn(string scope)
    {
        try { return _builtIn.GetGrammar(scope) is not null; }
        catch (Exception) { return false; }
    }

    /// <summary>Drops a grammar a language brought, once the language is gone.</summary>
    public void Forget(string scope) => _own.TryRemove(scope, out _);

    /// <summary>
    /// The theme's foreground for the first of <paramref name="scopes"/> it colours (most specific
    /// first), or null when it colours none.
    /// </summary>
    public IBrush? ForegroundFor(IReadOnlyList<string> scopes)
    {
        _matcher ??= TextMateSharp.Themes.Theme.CreateFromRawTheme(Theme, this);
        foreach (var scope in scopes)
        {
            var rule = _matcher.Match([scope]).FirstOrDefault(r => r.foreground > 0);
            if (rule is null || _matcher.GetColor(rule.foreground) is not { } hex) continue;
            if (!_brushes.TryGetValue(hex, out var brush) && Color.TryParse(hex, out var color))
                _brushes[hex] = brush = new SolidColorBrush(color).ToImmutable();
            if (brush is not null) return brush;
        }
        return null;
    }

    public IRawTheme GetTheme(string scopeName) => _builtIn.GetTheme(scopeName);

    public IRawGrammar GetGrammar(string scopeName) =>
        _own.TryGetValue(scopeName, out var grammar) ? grammar : _builtIn.GetGrammar(scopeName);

    public ICollection<string> GetInjections(string scopeName) => _builtIn.GetInjections(scopeName);

    public IRawTheme GetDefaultTheme() => Theme;
}
