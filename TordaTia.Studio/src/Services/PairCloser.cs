using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>
/// Auto-closing brackets/quotes and brace-splitting for the editor. Attached
/// once per <see cref="TextEditor"/>; the owner pushes per-file state (pairs
/// from the language grammar, live on/off setting, comment prefix for the
/// "are we inside a string" scan) by assigning the properties.
/// </summary>
internal sealed class PairCloser
{
    private static readonly string[] CodePairs = { "()", "[]", "{}", "\"\"", "''" };

    /// <summary>Characters an opener may auto-close in front of (besides whitespace and closers).</summary>
    private const string ClosesBefore = ")]};,:.=>";

    private readonly TextEditor _editor;
    private string[] _pairs = CodePairs;

    public PairCloser(TextEditor editor)
    {
        _editor = editor;
        editor.TextArea.TextEntering += (_, e) => OnTextEntering(e);
        editor.TextArea.TextEntered += (_, e) => OnTextEntered(e.Text);
        // Tunnel routing runs this before the text area's own Backspace handling, so marking it
        // handled stops a second deletion.
        editor.TextArea.AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; }

    /// <summary>The file's LINE comment prefix (or <c>null</c>) — nothing pairs after it on a line.</summary>
    public string? LineComment { get; set; }

    /// <summary>"XY" two-character pair strings; anything longer or shorter is ignored. Single set per file.</summary>
    public IReadOnlyList<string> Pairs
    {
        get => _pairs;
        // Entries that aren't exactly two chars are dropped, so every pair can be indexed at [0]
        // and [1].
        set => _pairs = value.Where(p => p.Length == 2).ToArray();
    }

    /// <summary>The pair set for a file: its grammar's, else the code defaults.</summary>
    public static IReadOnlyList<string> PairsFor(LanguageDefinition? language, string? path)
        => language?.AutoClosingPairs
           ?? (Path.GetExtension(path ?? "").ToLowerInvariant() switch
           {
               ".md" or ".markdown" => new[] { "()", "[]", "{}", "\"\"", "``" },
               // Prose/no language: apostrophes appear in almost every sentence, so never auto-pair them.
               ".txt" or ".log" or ".text" or "" => new[] { "()", "[]", "{}", "\"\"" },
               // Backtick pairs for shellish file types.
               ".go" or ".sh" or ".zsh" or ".bash" => CodePairs.Concat(new[] { "``" }).ToArray(),
               _ => CodePairs,
           });

    /// <summary>
    /// A read-only editor never pairs, wraps or deletes.
    /// </summary>
    private bool Active => Enabled && _pairs.Length > 0 && !_editor.IsReadOnly;
    private TextDocument Document => _editor.Document;

    /// <summary>The closing half for an opener, or null if this char opens no pair.</summary>
    private string? CloserOf(char open) =>
        _pairs.FirstOrDefault(p => p[0] == open) is { } p ? p[1].ToString() : null;

    /// <summary>
    /// Quotes count as closers too, since their closer is the same char.
    /// </summary>
    private bool IsCloser(char c) => _pairs.Any(p => p[1] == c);

    private static bool IsQuote(string pair) => pair[0] == pair[1];

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    private char? CharAt(int offset) =>
        offset >= 0 && offset < Document.TextLength ? Document.GetCharAt(offset) : null;

    // ---------- typing a pair char: wrap / skip ----------

    private void OnTextEntering(TextInputEventArgs e)
    {
        // Multi-character input such as a paste or IME commit is never wrapped or stepped over.
        if (!Active || e.Text is not { Length: 1 } text) return;
        char c = text[0];
        int caret = _editor.CaretOffset;

        // A selection gets wrapped: "(" puts ()-around it, the closer last.
        if (_editor.SelectionLength > 0)
        {
            if (CloserOf(c) is not { } wCloser) return;
            // Quotes don't wrap a multi-line selection.
            if (_editor.TextArea.Selection.IsMultiline && IsQuote(c + wCloser)) return;
            int selStart = _editor.SelectionStart;
            string wrapped = _editor.SelectedText;
            // Selecting `ab` at 5..7 and typing `(` gives `(ab)` at 5..9, with 6..8 selected.
            Document.Replace(selStart, _editor.SelectionLength, c + wrapped + wCloser);
            _editor.Select(selStart + 1, wrapped.Length); // keep the same text selected, now inside
            e.Handled = true;
            return;
        }

        // Typing a closer that's already right after the caret: step over it.
        if (IsCloser(c) && CharAt(caret) == c)
        {
            // A quote only steps over when the caret is inside a string that quote opened
            // and the quote right before the caret isn't escaped.
            if (!_pairs.Any(p => IsQuote(p) && p[0] == c)
                || (LineState(caret).String == c && CharAt(caret - 1) != '\\'))
            {
                _editor.CaretOffset = caret + 1;
                e.Handled = true;
            }
        }
    }

    private void OnTextEntered(string typed)
    {
        if (!Active || string.IsNullOrEmpty(typed)) return;

        if (typed is "\n" or "\r\n" or "\r")
        {
            SplitBraces();
            return;
        }

        // The opener is already in the document here; complete its pair after it.
        if (typed.Length != 1 || _editor.SelectionLength > 0
            || CloserOf(typed[0]) is not { } closer) return;
        int caret = _editor.CaretOffset;
        char c = typed[0];
        bool quote = c == closer[0];

        // The opener already sits at caret - 1, so the scan stops just before it. For `x = "` it
        // reads only `x = `; including the new quote would count it as an opened string and block
        // the pair.
        var state = LineState(caret - 1);

        // Nothing pairs inside a string or a comment, or right after an escape.
        if (state.Comment || state.String is not null || CharAt(caret - 2) == '\\') return;

        // Same rule for every opener: only complete the pair when the next char is
        // a separator (or nothing).
        var next = CharAt(caret);
        // `(` typed before `foo` stays single; typed before `)`, `,`, a space or the end of the
        // document it gets its closer.
        if (next is { } n && !(char.IsWhiteSpace(n) || ClosesBefore.Contains(n) || IsCloser(n))) return;

        if (quote)
        {
            if (CharAt(caret) == c || CharAt(caret - 2) == c) return; // inside a quote, or `''` → `'`
            if (c == '\'' && CharAt(caret - 2) is { } prev && IsWordChar(prev)) return; // it's → no pair after a word
        }

        Document.Insert(caret, closer);
        _editor.CaretOffset = caret; // insert puts the caret AFTER the inserted closer; the pair starts here
    }

    // ---------- backspace deletes empty pairs ----------

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+ or Shift+Backspace and a selection keep the default behaviour.
        if (!Active || e.Key != Key.Back || e.KeyModifiers != KeyModifiers.None || _editor.SelectionLength > 0) return;
        int caret = _editor.CaretOffset;
        if (CharAt(caret - 1) is { } open && CloserOf(open) is { } closer && CharAt(caret) == closer[0])
        {
            // Removes the opener and its closer in one edit.
            Document.Remove(caret - 1, 2);
            e.Handled = true;
        }
    }

    // ---------- Enter between braces: open the block out ----------

    /// <summary>
    /// After Enter, when the line above ends with an opener (not a quote), this
    /// line begins with that opener's closer, and the caret sits at this line's
    /// indent: the block is split over three lines. The caret lands on an indented
    /// line, with the closing brace below at the opener's line indent.
    /// </summary>
    private void SplitBraces()
    {
        int caret = _editor.CaretOffset;
        DocumentLine line = Document.GetLineByOffset(caret);
        DocumentLine? prev = line.PreviousLine;
        if (prev is null) return;

        // Trailing whitespace after the opener still counts as ending with it.
        string above = Document.GetText(prev).TrimEnd();
        string here = Document.GetText(line);
        // Leading whitespace only: `    }` gives four spaces.
        string indent = here[..^here.TrimStart().Length];

        // {}-known condition: the line above ends with a pair's OPENER, this line
        // BEGINS with that pair's CLOSER, and the caret's at the line's margin.
        if (above.Length == 0 || caret != line.Offset + indent.Length) return;
        if (CloserOf(above[^1]) is not { } paired || paired[0] == above[^1]) return; // quotes aren't a brace pair
        if (here.TrimStart() is not { Length: > 0 } start || start[0] != paired[0]) return;

        string baseIndent = Document.GetText(prev)[..^Document.GetText(prev).TrimStart().Length];
        string inner = _editor.Options.IndentationString;

        // The line break the document already uses.
        string eol = Document.GetText(prev.EndOffset, prev.DelimiterLength);

        // Replace this line's indent with an indented blank line, then the closer's
        // line at the opener's indent — one edit in one undo group.
        Document.UndoStack.StartContinuedUndoGroup(null);
        try
        {
            // For `    if (x) {` above a `    }` line, with the caret after those 4 spaces and a
            // 4-space inner indent, the 4-space indent becomes `        ` + eol + `    `. The
            // caret then lands 8 characters into the blank line.
            Document.Replace(line.Offset, indent.Length, baseIndent + inner + eol + baseIndent);
        }
        finally
        {
            Document.UndoStack.EndUndoGroup();
        }
        _editor.CaretOffset = line.Offset + baseIndent.Length + inner.Length;
    }

    // ---------- is the caret inside a string or a comment? ----------

    /// <summary>
    /// The state at <paramref name="offset"/>: which quote is open (if any),
    /// and whether a line comment is running. States don't survive a newline —
    /// one-line strings are what this models. Escapes count <c>\"</c>.
    /// </summary>
    private (char? String, bool Comment) LineState(int offset)
    {
        // Before the document start there is no string and no comment.
        if (offset < 0) return default;

        DocumentLine line = Document.GetLineByOffset(offset);
        string text = Document.GetText(line.Offset, offset - line.Offset);

        // Scan the line up to the offset: a quote opens a string unless it's an
        // apostrophe inside a word; inside a string, escapes are skipped and the
        // matching quote closes it.
        char? open = null;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (open is { } q)
            {
                // Skipping the next char keeps `\"` from closing the string. A trailing backslash
                // just ends the loop.
                if (c == '\\') i++;               // escaped char inside a string
                else if (c == q) open = null;     // the matching close
            }
            else if (LineComment is { Length: > 0 } lc
                && string.CompareOrdinal(text, i, lc, 0, lc.Length) == 0)
            {
                return (null, true);              // the rest of the line is a comment
            }
            else if (_pairs.Any(p => IsQuote(p) && p[0] == c)
                // a term char before the quote (an apostrophe IN a word) never opens a string
                && !(c == '\'' && i > 0 && IsWordChar(text[i - 1])))
                open = c;
        }
        return (open, false);
    }
}
