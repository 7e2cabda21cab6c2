namespace TordaTia.Plugin.DotNet;

/// <summary>Raw managed source of one form, the declarations found in it.</summary>
internal sealed record FormCode(string Text, string ClassName, string DeclaredBase,
  IReadOnlyList<FormField> Fields, IReadOnlyList<FormStatement> Statements,
  int BodyStart, int ClassEnd, int LastMemberStart)
{
  /// <summary>
  /// Required, so every creation must set this in an object initializer. It is not a positional
  /// parameter, so Deconstruct leaves it out, but record equality still compares it.
  /// </summary>
  public required bool UsesSelf { get; init; }

  /// <summary>
  /// Like UsesSelf, it must be set at creation and cannot change afterwards.
  /// </summary>
  public required bool Qualified { get; init; }
}

/// <summary>A field a designer statement may assign, the source range of its value.</summary>
internal sealed record FormField(string Name, string Type, int Start, int End, bool Single);

/// <summary>A statement of the initialize method together with the comment beside it.</summary>
internal abstract record FormStatement(int Start, int End, int FullStart,
  IReadOnlyList<string> Comments, IReadOnlySet<string> Names);

/// <summary>A statement assigning a value, or a value and creating one of its type.</summary>
internal sealed record FormAssignment(int Start, int End, int FullStart, IReadOnlyList<string> Comments,
  IReadOnlySet<string> Names, IReadOnlyList<string> Path, TordaTia.Sdk.DesignValue Value,
  int ValueStart, int ValueEnd, string CreatedType) : FormStatement(Start, End, FullStart, Comments, Names);
