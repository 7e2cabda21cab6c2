namespace TordaTia.Plugin.Database;

/// <summary>
/// Lexical category; the lexer never invents one beyond these.
/// </summary>
internal enum SqlTokenKind
{
    /// <summary>
    /// An unquoted identifier, keyword or any other bare word.
    /// </summary>
    Word,

    /// <summary>
    /// A name quoted to be taken literally; its text excludes the quotes and any unescaping.
    /// </summary>
    QuotedName,

    /// <summary>
    /// A string literal, prefix included when there is one.
    /// </summary>
    String,

    /// <summary>
    /// A numeric literal.
    /// </summary>
    Number,

    /// <summary>
    /// One operator or punctuation character; never more than one per token.
    /// </summary>
    Symbol,

    /// <summary>
    /// A comment of either syntax.
    /// </summary>
    Comment,

    /// <summary>
    /// A compiler directive, full line included.
    /// </summary>
    Directive,

    /// <summary>
    /// The delimiter between statements.
    /// </summary>
    Delimiter
}
