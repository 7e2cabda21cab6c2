/*
 * Immutable records carry Language Server Protocol results for semantic tokens, inlay hints, call
 * hierarchy and signature help; they hold data only and have no behaviour beyond what records
 * generate.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TordaTia.Studio.Services.Lsp;

internal sealed record LspSemanticLegend(
    IReadOnlyList<string> TokenTypes,
    IReadOnlyList<string> TokenModifiers);

internal sealed record LspSemanticToken(
    int Line,
    int Character,
    int Length,
    string Type,
    IReadOnlyList<string> Modifiers);

internal sealed record LspInlayHint(
    LspPosition Position,
    string Label,
    LspInlayHintKind Kind,
    bool PaddingLeft,
    bool PaddingRight);

internal sealed record LspHierarchyItem(
    string Name,
    int Kind,
    string Detail,
    string Uri,
    string Path,
    LspRange Range,
    LspRange SelectionRange,
    string Raw);

/// <summary>
/// Pairs a call hierarchy item with the ranges that LSP call hierarchy responses report for the
/// calls linked to it.
/// </summary>
internal sealed record LspHierarchyCall(LspHierarchyItem Item, IReadOnlyList<LspRange> FromRanges);

internal sealed record LspSignatureHelp(string Label, int ActiveStart, int ActiveLength, string? Documentation);
