/*
 * Positional record holding a line, a name, two interface flags, and read-only lists of base and
 * derived targets.
 */
using System.Collections.Generic;

namespace TordaTia.Studio.Services.Lsp;

internal sealed record InheritanceMarker(
    int Line,
    string Name,
    bool IsInterface,
    bool BaseIsInterface,
    IReadOnlyList<InheritanceTarget> Bases,
    IReadOnlyList<InheritanceTarget> Derived);
