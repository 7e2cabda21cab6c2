namespace TordaTia.Sdk;

/// <summary>
///     One open XML-designer window's documents as text, for a conversation's model prompt — a UI-project window's
///     <c>Design.xml</c> and its code-behind <c>.cs</c>, or a source-only window's code alone (RR.0002 §15.11, §19 item 30).
/// </summary>
/// <param name="DesignText">
///     The full text of the window's <c>Design.xml</c> document, or <see langword="null" /> when the window is declared in
///     code only — a source-only project (RR.0002 §15.6, §19 item 30).
/// </param>
/// <param name="CodeText">
///     The full text of the window's code-behind <c>.cs</c> file, or <see langword="null" /> when there is no such file
///     (RR.0002 §19 item 30).
/// </param>
public sealed record DesignTexts(string? DesignText, string? CodeText);
