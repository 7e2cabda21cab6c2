namespace TordaTia.Plugin.DotNet;

using System.Globalization;
using TordaTia.Sdk;

/// <summary>
/// One language's rendering of the form services' questions: what a member
/// access looks like, how to make a member block, how to attach a handler;
/// a language answers in its own syntax. C# by default;
/// <see cref="VisualBasicForms"/> for a `.vb` file.
/// </summary>
internal abstract class FormLanguage
{
    /// <summary>Parses every statement the code-language plugin wrote into the designer class.</summary>
    public abstract FormCode Read(string text);

    /// <summary>The partial-class header's base type as written, or null.</summary>
    public abstract string? DeclaredBase(string text, string className);

    /// <summary>
    /// How this language compares two names for the same object:
    /// case-insensitively for VB, exactly for C#.
    /// </summary>
    public abstract StringComparer Names { get; }

    /// <summary>`{owner}.{name}` as the language writes it.</summary>
    public abstract string Member(FormCode code, string owner, string name);

    /// <summary>One statement, as the language writes a statement.</summary>
    public abstract string Statement(string body);

    /// <summary>
    /// `assignment`, with the field's side already written by
    /// <see cref="Member"/>.
    /// </summary>
    public string Assign(string target, string value) => Statement(target + " = " + value);

    /// <summary>`new {type}({arguments})` as the language writes a construction.</summary>
    public abstract string New(string type, string arguments);

    /// <summary>One field declaration.</summary>
    public abstract string Field(string type, string name, bool container);

    /// <summary>The header members for a class of the given name.</summary>
    public abstract string[] Header(string name);

    /// <summary>True when the class already carries its header members.</summary>
    public abstract bool HasHeaders(string text);

    /// <summary>One call or property read on a target.</summary>
    public abstract string Invoke(string target, string method, string argument);

    /// <summary>`owner.eventName += this.method;` as the language writes it.</summary>
    public abstract string AttachHandler(FormCode code, string owner, string eventName, string delegateType, string method);

    /// <summary>A string literal.</summary>
    public abstract string String(string value);

    /// <summary>A Boolean literal.</summary>
    public abstract string Bool(bool value);

    /// <summary>A `decimal` literal.</summary>
    public abstract string Decimal(decimal value);

    /// <summary>A floating literal.</summary>
    public abstract string Float(double value);

    /// <summary>A number, written in the spelling of the existing text where possible.</summary>
    public abstract string Number(double value, string existing);

    /// <summary>A Flags enum value from its members.</summary>
    public abstract string Flags(string type, IReadOnlyList<string> members);

    /// <summary>`a | b`, or `a Or b` — the Flags separator.</summary>
    public abstract string Or { get; }

    // --- Code behind -----------------------------------------------------

    /// <summary>True when the language routes events from declarations in the code file, so the plugin must keep that list in step.</summary>
    public virtual bool HandlesInCode => false;

    /// <summary>`element.event` as the language writes the argument naming the object whose event is handled.</summary>
    public string HandlesName(string element, string eventName) => (element ?? "Me") + "." + eventName;

    /// <summary>Every event handler declared among <paramref name="codeText"/>'s members.</summary>
    public abstract IReadOnlyList<DesignHandler> CodeHandlers(string codeText, string className);

    /// <summary>The named method of the class, or null when there is none.</summary>
    public abstract CodeMethod? FindMethod(string codeText, string className, string method);

    /// <summary>A handler method for <paramref name="handles"/>, returning the text to add and its body offset.</summary>
    public abstract (string Text, int BodyOffset) EnsureMethod(string codeText, string className, string method, string? argsType, string handles);

    /// <summary>The code text with the given handles removed.</summary>
    public abstract string RemoveHandles(string codeText, string className, string handles);

    /// <summary>Resolves a form file to its language by extension.</summary>
    public static FormLanguage For(string path)
        => path.EndsWith(".vb", StringComparison.OrdinalIgnoreCase) ? VisualBasicForms.Instance : CSharpForms.Instance;

    /// <summary>The line's leading whitespace; each edit inserts its whole text at a line start.</summary>
    protected static string IndentAt(string text, int offset)
    {
        // Searching back from offset - 1 means an offset that sits just after a newline counts as
        // the start of its own line, not the end of the previous one. Math.Max keeps the search
        // index non-negative at offset 0. When no newline is found, LastIndexOf gives -1, so the
        // +1 puts start at 0, the first line. For example, with "a\n  b" and offset 4, the search
        // from 3 finds '\n' at 1, so start is 2.
        var start = text.LastIndexOf('\n', Math.Max(0, offset - 1)) + 1;
        // The indentation run is measured forward from the line start, not back from offset, so
        // the result does not depend on where in the line offset falls.
        var end = start;
        // Only tabs and spaces count as indentation, so the scan stops at any other character,
        // including '\r'. Continuing the example, it skips the two spaces and stops at 4.
        while (end < text.Length && text[end] is '\t' or ' ')
            end++;
        // This is empty when the line starts with a non-blank character. The example returns "  ".
        return text[start..end];
    }

    /// <summary>The value rounded to a whole number, written invariantly.</summary>
    protected static string Int(double value)
        => Math.Round(value).ToString(CultureInfo.InvariantCulture);

    /// <summary>The input's newline convention, so written text matches the file.</summary>
    protected static string Newline(string text)
        => text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
}
