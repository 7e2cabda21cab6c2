namespace TordaTia.Sdk;

/// <summary>
/// What the user is looking at in the editor, sent along with their prompt so the model knows where they are.
/// <see cref="FocusText"/> is the selection when there is one, otherwise the active document in full; either may be absent.
/// The <see cref="Allowed"/> are what the agent may <i>change</i>: reading the project is always allowed.
/// </summary>
public sealed record ChatContext
{
  /// <summary>The open project's folder, absent when no project is open.</summary>
  public string? ProjectRoot { get; init; }

  /// <summary>The active document's name, absent when none is open.</summary>
  public string? DocumentName { get; init; }

  /// <summary>The active document's language mode (<c>csharp</c>, <c>javascript</c>, ...), absent when none is open.</summary>
  public string? Language { get; init; }

  /// <summary>The selected text when there is a selection, otherwise the active document, in full.</summary>
  public string? FocusText { get; init; }

  /// <summary>Why the active document's text is not sent, when it is not.</summary>
  public string? FocusWithheld { get; init; }

  /// <summary>Whether <see cref="FocusText"/> is the selection rather than the active document.</summary>
  public bool IsSelection { get; init; }

  /// <summary>One based line the selection starts at; only meaningful when <see cref="IsSelection"/>.</summary>
  public int SelectionLine { get; init; }

  /// <summary>The other open documents, by name only: their contents are not sent.</summary>
  public IReadOnlyList<string> OpenDocuments { get; set; } = Array.Empty<string>();

  /// <summary>What the agent may change.</summary>
  public AgentAbilities Allowed { get; set; }

  /// <summary>Where <see cref="Allowed"/> applies within the project; null for the whole project.</summary>
  public string? AllowedFor { get; set; }

  /// <summary>What to tell a model about this context, appended to the conversation.</summary>
  public string Describe()
  {
    System.Text.StringBuilder builder = new();
    // Trailing separators are trimmed because Path.GetFileName returns an empty string for a path
    // ending in one; "/src/app/" then names the project "app".
    builder.AppendLine(ProjectRoot == null
      ? "No project is open."
      : $"Open project: {Path.GetFileName(ProjectRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))} ({ProjectRoot})");
    // Only an AllowedFor value is appended; null means the abilities cover the whole project.
    builder.AppendLine(Allowed == AgentAbilities.None
      ? "Changes: none allowed; you can only read the project."
      : $"Changes allowed: {AgentAbilitiesText.Describe(Allowed)} in the project{(AllowedFor == null ? "" : ", " + AllowedFor)}.");

    if (DocumentName != null)
    {
      builder.Append($"Active document: {DocumentName}");
      if (Language != null) builder.Append($" ({Language})");
      builder.AppendLine();
    }
    if (OpenDocuments.Count > 0) builder.AppendLine($"Other open documents: {string.Join(", ", OpenDocuments)}");
    // This and the "Its text:" line below say "Its", so they must follow the active document line
    // to read right.
    if (FocusWithheld != null) builder.AppendLine($"Its text isn't sent: {FocusWithheld}.");
    // An empty FocusText is treated like an absent one, so no empty fence is sent.
    if (!string.IsNullOrEmpty(FocusText))
    {
      builder.AppendLine(IsSelection ? $"Selected text (from line {SelectionLine}):" : "Its text:");
      builder.AppendLine("```");
      builder.AppendLine(FocusText);
      builder.AppendLine("```");
    }

    return builder.ToString();
  }
}
