namespace TordaTia.Plugin.DotNet;

/// <summary>
/// One method found in the designer's code behind, by the language's own grammar.
/// </summary>
/// <param name="Name">The method's bare name.</param>
/// <param name="BodyOffset">The offset of the method's body opening.</param>
/// <param name="Start">Where the member starts.</param>
/// <param name="End">One past where the member ends.</param>
internal sealed record CodeMethod(string Name, int BodyOffset, int Start, int End);
