/*
 * Draws inheritance arrows in a strip beside the editor's line numbers, working them out from
 * language-server answers. Symbol changes schedule a round after a pause; each round walks the
 * document's symbols and builds markers. Where the server gives no direct bases, a round falls
 * back to the type hierarchy and then to reading the declaration text. A round's result is applied
 * only if no newer round was requested and the text did not change meanwhile. Applied markers are
 * pinned to text anchors so they follow edits, and the margin reads them through MarkerAt when it
 * paints, shows tooltips or handles clicks.
 */
using System.IO;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;

namespace TordaTia.Studio.Services.Lsp;

/// <summary>
/// Marks inheritance next to the editor's line numbers. A type or member that
/// implements or overrides something gets an up arrow, one that is implemented or
/// overridden elsewhere a down arrow, one that does both shows both. Clicking an
/// arrow opens its target, or a menu of the targets when there are several.
/// </summary>
internal sealed partial class InheritanceMarkers : IDisposable
{
    /// <summary>
    /// Pause after a symbol change before a round starts, so a burst of changes leads to a single
    /// round.
    /// </summary>
    private static readonly TimeSpan RefreshDelay = TimeSpan.FromMilliseconds(300);
    private static readonly HashSet<int> TypeKinds = [5, 11, 23];    // Class, Interface, Struct
    private static readonly HashSet<int> MemberKinds = [6, 7, 12, 24]; // Method, Property, Function, Constructor
    private static readonly HashSet<int> ContainerKinds = [2, 3, 4]; // Module, Namespace, Package
    /// <summary>
    /// Bases every type has implicitly; they never count as a base or get an arrow.
    /// </summary>
    private static readonly HashSet<string> ImplicitBases = ["Object", "object", "ValueType", "Enum"];
    /// <summary>
    /// Upper bound on the types and members one round visits; each visited type or member takes one
    /// unit.
    /// </summary>
    private const int MaxSymbols = 200;

    private readonly EditorDocument _document;
    private readonly LanguageServerManager _servers;
    private readonly DocumentStructure _structure;
    /// <summary>
    /// Read at each refresh and each lookup, so turning the feature off hides markers at the next
    /// paint even before a round clears them.
    /// </summary>
    private readonly Func<bool> _enabled;
    private readonly InheritanceMargin _margin;

    /// <summary>
    /// Source for the pending round's token; a new round cancels the previous one through it.
    /// </summary>
    private CancellationTokenSource? _refresh;
    /// <summary>
    /// Bumped on every text edit; a round that sees a different value when it ends drops its
    /// result, because its server positions may be stale.
    /// </summary>
    private int _version;
    /// <summary>
    /// Each marker paired with an anchor at the start of its line; the marker's own Line is stale
    /// after edits, so the anchor's line is read instead.
    /// </summary>
    private List<(InheritanceMarker Marker, TextAnchor Line)> _placed = [];

    // The latest round, which RefreshNowAsync waits for. Assigned together with _refresh.
    private Task _round = Task.CompletedTask;

    public InheritanceMarkers(
        EditorDocument document,
        LanguageServerManager servers,
        DocumentStructure structure,
        Func<bool> enabled,
        Func<InheritanceTarget, Task> navigate)
    {
        _document = document;
        _servers = servers;
        _structure = structure;
        _enabled = enabled;
        Navigate = navigate;
        _margin = new InheritanceMargin(this);

        // The margin goes right after the line numbers, or at the end when there is no line number
        // margin.
        var margins = document.Editor.TextArea.LeftMargins;
        var lineNumbers = margins.OfType<LineNumberMargin>().FirstOrDefault();
        margins.Insert(lineNumbers is null ? margins.Count : margins.IndexOf(lineNumbers) + 1, _margin);

        // Edits only bump the version; a new round comes from the next symbol change or
        // RefreshSoon call.
        structure.SymbolsChanged += OnSymbolsChanged;
        document.Editor.Document.TextChanged += OnTextChanged;
    }

    internal Func<InheritanceTarget, Task> Navigate { get; }

    public EditorDocument Document => _document;

    /// <summary>
    /// Returns copies with Line set from the anchor, so callers see where each marker sits now.
    /// </summary>
    public IReadOnlyList<InheritanceMarker> Markers =>
        _placed.Select(p => p.Marker with { Line = p.Line.Line }).ToList();

    public InheritanceMarker? MarkerAt(int line)
    {
        if (!_enabled()) return null;
        // Returns the first placed marker on the line, renumbered to the line, or null when none
        // is placed there or the feature is off.
        return _placed.Where(p => p.Line.Line == line).Select(p => p.Marker with { Line = line }).FirstOrDefault();
    }

    private void OnSymbolsChanged() => RefreshSoon(RefreshDelay);

    private void OnTextChanged(object? sender, EventArgs e) => _version++;

    /// <summary>
    /// Recomputes the markers after the given pause, cancelling any round still pending.
    /// </summary>
    public void RefreshSoon(TimeSpan delay)
    {
        _refresh?.Cancel();
        var cancellation = _refresh = new();
        // The new round is stored before it awaits anything, so RefreshNowAsync always waits on
        // the latest one.
        _round = RefreshAsync(delay, cancellation.Token);
    }

    /// <summary>
    /// Recomputes the markers at once and waits until the latest round, including
    /// any started meanwhile, has finished.
    /// </summary>
    internal async Task RefreshNowAsync()
    {
        _refresh?.Cancel();
        var cancellation = _refresh = new();
        // Sets _refresh and _round together, as RefreshSoon does, so later requests replace both.
        var round = _round = RefreshAsync(TimeSpan.Zero, cancellation.Token);
        while (true)
        {
            // A round started while this one ran replaces _round; the loop keeps waiting until the
            // round it waited on is still the latest.
            await round;
            if (round == _round) return;
            round = _round;
        }
    }

    private async Task RefreshAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        // When disabled, markers are cleared before the first await, so the strip empties at once.
        if (!_enabled())
        {
            Apply([]);
            return;
        }

        var version = _version;
        List<InheritanceMarker> markers;
        try
        {
            // A cancellation during the pause surfaces as OperationCanceledException and ends the
            // round without touching the markers.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, cancellationToken);
            markers = await ComputeAsync(_structure.Symbols, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Other failures are logged and leave the previous markers in place.
            Log.Write($"Inheritance markers for {_document.FilePath}: {ex}");
            return;
        }

        // Even a finished computation is discarded if a newer round was requested or the text
        // changed while it ran.
        if (cancellationToken.IsCancellationRequested || version != _version) return;
        Apply(markers);
    }

    private void Apply(List<InheritanceMarker> markers)
    {
        // Replaces the placed markers entirely; an empty list removes them all.
        var doc = _document.Editor.Document;
        var hadMarkers = _placed.Count > 0;
        // Markers whose line is past the current end of the document are dropped.
        _placed = markers
            .Where(m => m.Line <= doc.LineCount)
            .Select(m =>
            {
                var anchor = doc.CreateAnchor(doc.GetLineByNumber(m.Line).Offset);
                // AfterInsertion keeps the anchor after text typed at the line start, and
                // SurviveDeletion keeps it alive when its line is deleted, so the marker moves
                // with its code.
                anchor.MovementType = AnchorMovementType.AfterInsertion;
                anchor.SurviveDeletion = true;
                return (m, anchor);
            })
            .ToList();
        // Repaints only when something was or now is shown, skipping the empty-to-empty case.
        if (hadMarkers || _placed.Count > 0) _margin.InvalidateVisual();
    }

    // ---- the computation ----

    private async Task<List<InheritanceMarker>> ComputeAsync(IReadOnlyList<LspDocumentSymbol> symbols, CancellationToken cancellationToken)
    {
        // A fresh Round per computation, so its caches and budget never carry over between rounds.
        var round = new Round(this, cancellationToken);
        return await round.ComputeAsync(symbols);
    }

    /// <summary>
    /// Depth-first search for the innermost symbol whose range contains the position, returned with
    /// its direct parent (null at top level); the first matching sibling wins. For a method inside
    /// a class, this gives (method, class).
    /// </summary>
    private static (LspDocumentSymbol Symbol, LspDocumentSymbol? Parent)? Locate(IEnumerable<LspDocumentSymbol> symbols, LspPosition position, LspDocumentSymbol? parent)
    {
        foreach (var symbol in symbols)
        {
            // Both range ends count as inside.
            if (Compare(symbol.Range.Start, position) > 0 || Compare(symbol.Range.End, position) < 0) continue;
            // A child that contains the position wins over the symbol itself.
            return Locate(symbol.Children, position, symbol) ?? (symbol, parent);
        }
        return null;
    }

    /// <summary>
    /// True when the ranges share at least one position, ends included.
    /// </summary>
    private static bool Overlaps(LspRange inner, LspRange outer) =>
        Compare(inner.Start, outer.End) <= 0 && Compare(inner.End, outer.Start) >= 0;

    /// <summary>
    /// Orders positions by line, then by character within the same line.
    /// </summary>
    private static int Compare(LspPosition a, LspPosition b) => a.Line == b.Line ? a.Character.CompareTo(b.Character) : a.Line.CompareTo(b.Line);

    /// <summary>
    /// The server's symbol behind a hierarchy item: the one whose selection starts at
    /// the item's own position if there is one, else any type of the name.
    /// </summary>
    private static LspDocumentSymbol? Find(IEnumerable<LspDocumentSymbol> symbols, string name, LspPosition position)
    {
        LspDocumentSymbol? named = null;
        foreach (var d in Flatten(symbols))
        {
            // An exact selection-start match returns at once; otherwise the first type with the
            // name in pre-order is kept while the search goes on.
            if (d.SelectionRange.Start == position) return d;
            named ??= d.Name == name && TypeKinds.Contains(d.Kind) ? d : null;
        }
        return named;
    }

    /// <summary>
    /// Pre-order: each symbol comes before its children.
    /// </summary>
    private static IEnumerable<LspDocumentSymbol> Flatten(IEnumerable<LspDocumentSymbol> symbols) =>
        symbols.SelectMany(s => Flatten(s.Children).Prepend(s));

    /// <summary>
    /// Example: name "Foo" with detail "Bar.cs" gives "Foo (Bar.cs)"; an empty or missing detail
    /// gives just the name.
    /// </summary>
    private static string Title(LspHierarchyItem item) =>
        item.Detail is { Length: > 0 } d ? $"{item.Name} ({d})" : item.Name;

    /// <summary>
    /// A base's name in a member's title: the hierarchy item's name where there is
    /// one, else the display name of the base.
    /// </summary>
    private static string BaseName(BaseType type) => type.Item?.Name ?? DisplayName(type.Name);

    /// <summary>
    /// Shorthand for DisplayName on a symbol's raw name.
    /// </summary>
    private static string DisplayName(LspDocumentSymbol symbol) => DisplayName(symbol.Name);

    /// <summary>A symbol's name as a title shows it.</summary>
    private static string DisplayName(string name)
    {
        // An empty declaration given as the whole name ("class X {}") reads as its type's name.
        var declaration = DeclarationName().Match(name);
        // Example: "class Foo {}" yields "Foo".
        if (declaration.Success) return declaration.Groups[1].Value.Trim();
        // A member's name led by its return type reads without it.
        return ReturnType().Replace(name, "");
    }

    [GeneratedRegex(@"^(?:class|interface|enum|struct)\s+(\S+)\s*\{\s*\}$")]
    private static partial Regex DeclarationName();

    [GeneratedRegex(@"^[\w.\[\]<>,]+\s+(?=[\w-]+\()")]
    private static partial Regex ReturnType();

    /// <summary>A marker's tooltip: the base types above and the implementors below.</summary>
    internal static string Describe(InheritanceMarker marker)
    {
        // One target shows its title; several show the count, then at most eight indented titles,
        // with an ellipsis line when more remain, so ten targets show eight titles and a "…" line.
        string List(IReadOnlyList<InheritanceTarget> targets) => targets.Count == 1
            ? targets[0].Title
            : $"{targets.Count}:\n{string.Join("\n", targets.Take(8).Select(t => "  " + t.Title))}{(targets.Count > 8 ? "\n  …" : "")}";

        var lines = new List<string>();
        // Interface bases read "Implements", otherwise "Overrides"; the type's own kind decides
        // between "Implemented by" and "Overridden by".
        if (marker.Bases.Count > 0) lines.Add((marker.BaseIsInterface ? "Implements " : "Overrides ") + List(marker.Bases));
        if (marker.Derived.Count > 0) lines.Add((marker.IsInterface ? "Implemented by " : "Overridden by ") + List(marker.Derived));
        return string.Join("\n", lines);
    }

    internal async Task ActivateAsync(InheritanceMarker marker, Control anchor)
    {
        // With exactly one target there is no menu; the arrow goes straight to it.
        var all = marker.Bases.Concat(marker.Derived).ToList();
        if (all.Count == 1)
        {
            await Navigate(all[0]);
            return;
        }

        var menu = new ContextMenu();
        void Add(IReadOnlyList<InheritanceTarget> list, string arrow)
        {
            foreach (var target in list)
            {
                var item = new MenuItem { Header = $"{arrow} {target.Title}" };
                // Each menu item navigates to the target it captured.
                item.Click += async (_, _) => await Navigate(target);
                menu.Items.Add(item);
            }
        }
        Add(marker.Bases, "↑");
        // A separator appears only when both bases and derived entries are listed.
        if (marker.Bases.Count > 0 && marker.Derived.Count > 0) menu.Items.Add(new Separator());
        Add(marker.Derived, "↓");
        menu.Open(anchor);
    }

    public void Dispose()
    {
        // Cancels a pending round so it applies nothing after the margin is gone, then undoes
        // every subscription and the margin insertion made by the constructor.
        _refresh?.Cancel();
        _structure.SymbolsChanged -= OnSymbolsChanged;
        _document.Editor.Document.TextChanged -= OnTextChanged;
        _document.Editor.TextArea.LeftMargins.Remove(_margin);
    }

    /// <summary>
    /// A base found for a type; Source and Item are set only when it comes from the server's type
    /// hierarchy and stay null when read from the declaration text.
    /// </summary>
    private sealed record BaseType(
        string Name, int Kind, string Path, LspRange SelectionRange, string Title,
        IHierarchySource? Source = null, LspHierarchyItem? Item = null)
    {
        /// <summary>What following the arrow to it opens — its own declaration.</summary>
        public InheritanceTarget Target => new(Title, Path, SelectionRange, Source, Item);
    }

    /// <summary>One pass of ComputeAsync, with the caches and the budget it shares
    /// across the types it visits.</summary>
    private sealed class Round
    {
        /// <summary>
        /// Copied from the owner so the round's methods read them directly.
        /// </summary>
        private readonly EditorDocument _document;
        private readonly LanguageServerManager _servers;
        private readonly CancellationToken _cancellationToken;
        private readonly InheritanceMarkers _owner;
        /// <summary>
        /// Symbols of other files, keyed with the platform's path comparison; a null answer is
        /// cached too, so a file is asked about at most once per round.
        /// </summary>
        private readonly Dictionary<string, List<LspDocumentSymbol>> _fileSymbols;
        /// <summary>
        /// File lines read from disk for CodeTitle, with null kept for files that could not be
        /// read.
        /// </summary>
        private readonly Dictionary<string, string[]?> _lines;
        /// <summary>
        /// Collected in visiting order and returned whole by ComputeAsync.
        /// </summary>
        private readonly List<InheritanceMarker> _markers;
        /// <summary>
        /// Starts at MaxSymbols; once it drops to zero, remaining types and members are skipped.
        /// </summary>
        private int _budget;

        // Whether the server answers base queries: once it has not, it is not asked
        // again in this round. Null until asked.
        private bool? _direct;

        public Round(InheritanceMarkers owner, CancellationToken cancellationToken)
        {
            _owner = owner;
            _cancellationToken = cancellationToken;
            _document = _owner._document;
            _servers = _owner._servers;
            _fileSymbols = new(DocumentService.PathComparison == StringComparison.OrdinalIgnoreCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
            _lines = new(StringComparer.OrdinalIgnoreCase);
            _markers = [];
            _budget = MaxSymbols;
        }

        public async Task<List<InheritanceMarker>> ComputeAsync(IReadOnlyList<LspDocumentSymbol> symbols)
        {
            // The list is only complete after the whole walk.
            await VisitAsync(symbols);
            return _markers;
        }

        private async Task VisitAsync(IEnumerable<LspDocumentSymbol> level)
        {
            foreach (var symbol in level)
            {
                // Cancellation is checked per symbol, so a newer round stops this walk quickly.
                _cancellationToken.ThrowIfCancellationRequested();
                // Only type symbols take budget; namespaces, modules and packages are walked
                // through for free, and any other top-level kind is skipped.
                if (TypeKinds.Contains(symbol.Kind) && _budget-- > 0) await VisitTypeAsync(symbol);
                else if (ContainerKinds.Contains(symbol.Kind)) await VisitAsync(symbol.Children);
            }
        }

        private async Task VisitTypeAsync(LspDocumentSymbol type)
        {
            // An interface's members inherit this flag, so their tooltips say "Implemented by"
            // rather than "Overridden by".
            var isInterface = type.Kind == 11;

            // Direct bases from the server come first; only when it gives none are bases worked
            // out from the hierarchy or the declaration.
            List<(InheritanceTarget Target, bool IsInterface)>? direct = await DirectBasesAsync(type);

            // When direct bases exist, bases stays empty, so no base members are gathered below
            // and members rely on their own direct bases.
            var bases = direct is null ? await BaseTypesAsync(type) : new();
            var derived = await DerivedAsync(type);

            if (direct is not null)
            {
                Add(type, isInterface, baseIsInterface: direct.Any(d => d.IsInterface),
                    bases: direct.Select(d => d.Target).ToList(), derived);
            }
            else
            {
                Add(type, isInterface, baseIsInterface: bases.Any(b => b.Kind == 11),
                    bases: bases.Select(b => b.Target).ToList(), derived);
            }

            // Members of the bases, by their names.
            var baseMembers = new List<(BaseType Base, LspDocumentSymbol Member)>();
            // Gathers the member symbols of each fallback base so members here can be paired with
            // them by name.
            foreach (var baseType in bases)
            {
                if (baseType.Path is not { } path) continue;
                var symbols = await SymbolsInAsync(path);
                // The base's symbol is found at its selection start, or failing that by type name.
                var match = symbols is null ? null : Find(symbols, baseType.Name, baseType.SelectionRange.Start);
                if (match is not null)
                    baseMembers.AddRange(match.Children.Where(c => MemberKinds.Contains(c.Kind)).Select(c => (baseType, c)));
            }

            foreach (var member in type.Children)
            {
                if (TypeKinds.Contains(member.Kind))
                {
                    // Nested types take budget and are visited as full types, with their own
                    // markers.
                    if (_budget-- > 0) await VisitTypeAsync(member);
                    continue;
                }
                // Non-member kinds are skipped without cost; a member only runs when budget is
                // left.
                if (!MemberKinds.Contains(member.Kind) || _budget-- <= 0) continue;

                var memberDerived = await DerivedAsync(member);
                // Direct member bases are asked for only when the type itself got direct bases; if
                // the server stops answering, the name-matching path runs with no base members and
                // only derived arrows remain.
                if (direct is not null && await DirectBasesAsync(member) is { } memberDirect)
                {
                    Add(member, isInterface, memberDirect.Any(d => d.IsInterface), memberDirect.Select(d => d.Target).ToList(), memberDerived);
                    continue;
                }

                // Overriding is matched by the same kind and the same name as a member of any
                // fallback base.
                var overrides = baseMembers.Where(b => b.Member.Kind == member.Kind && b.Member.Name == member.Name).ToList();
                Add(member, isInterface, baseIsInterface: overrides.Any(m => m.Base.Kind == 11),
                    bases: overrides.Select(m => new InheritanceTarget(
                        Title: $"{BaseName(m.Base)}.{DisplayName(m.Member)} ({Path.GetFileName(m.Base.Path)}:{m.Member.SelectionRange.Start.Line + 1})",
                        Path: m.Base.Path!, Range: m.Member.SelectionRange)).ToList(),
                    derived: memberDerived);
            }
        }

        private void Add(LspDocumentSymbol symbol, bool isInterface, bool baseIsInterface,
            IReadOnlyList<InheritanceTarget> bases, IReadOnlyList<InheritanceTarget> derived)
        {
            var line = symbol.SelectionRange.Start.Line + 1;
            // A marker is kept only if it points somewhere and its line still exists in the
            // editor.
            if ((bases.Count > 0 || derived.Count > 0) && line <= _document.Editor.Document.LineCount)
                _markers.Add(new InheritanceMarker(line, symbol.Name, isInterface, baseIsInterface, bases, derived));
        }

        private int OffsetOf(LspPosition position) => Lsp.OffsetOf(_document.Editor.Document, position);

        /// <summary>The bases the language server reports for the symbol, each with
        /// whether it lies in an interface; null where the server reports none.</summary>
        private async Task<List<(InheritanceTarget Target, bool IsInterface)>?> DirectBasesAsync(LspDocumentSymbol symbol)
        {
            // Asks only while the server has not yet returned null in this round.
            if (_direct != false)
            {
                var lists = await _servers.BasesAsync(_document, OffsetOf(symbol.SelectionRange.Start), _cancellationToken);
                // A null answer marks the server as not answering base queries for the rest of the
                // round.
                _direct = lists is not null;
                if (lists is null) return null;
                var direct = new List<(InheritanceTarget, bool)>();
                foreach (var b in lists)
                {
                    var (target, inside) = await TargetAsync(b);
                    // A base counts as an interface when the innermost symbol at its location is
                    // an interface, or is a member whose parent is one.
                    direct.Add((target, inside is { } found && (found.Symbol.Kind == 11 || found.Parent?.Kind == 11)));
                }
                return direct;
            }
            return null;
        }

        /// <summary>Names on the type's declaration, between its name and its body,
        /// that resolve to a type of their own.</summary>
        private async Task<List<BaseType>> DeclaredBasesAsync(LspDocumentSymbol type)
        {
            var doc = _document.Editor.Document;
            // Scanning starts after the type's name, or at the range start when the server gives
            // the same range for both.
            var start = OffsetOf(type.SelectionRange == type.Range ? type.Range.Start : type.SelectionRange.End);
            // Looks at no more than 500 characters, and never past the type's end.
            var end = Math.Min(OffsetOf(type.Range.End), start + 500);
            var bases = new List<BaseType>();
            var depth = 0;
            for (var i = start; i < end; i++)
            {
                var c = doc.GetCharAt(i);
                // At top level, a brace or a colon that ends its line (a trailing # counts as end)
                // is taken as the start of the body.
                if (depth == 0 && (c == '{' || (c == ':' && RestOfLineIsBlank(doc, i + 1)))) break;

                // Names nested in angle or square brackets, such as generic arguments, are
                // skipped; depth never goes below zero.
                if (c is '<' or '[') depth++;
                else if (c is '>' or ']') depth = Math.Max(0, depth - 1);

                if (!char.IsLetter(c) && c != '_') continue;
                // Letters that continue an identifier already passed are not the start of a name.
                if (i > start && IsIdentifierPart(doc.GetCharAt(i - 1))) continue;
                // c1 ends up at the end of the identifier, c2 at the first non-blank character
                // after it.
                int c1 = i; while (c1 < end && IsIdentifierPart(doc.GetCharAt(c1))) c1++;
                int c2 = c1;
                while (c2 < end && doc.GetCharAt(c2) is '\t' or ' ') c2++;

                var name = doc.GetText(i, c1 - i);
                // Moves i to the last character of the name so the loop continues right after it.
                i = c1 - 1;
                // A name followed by '.' is only a qualifier, and one followed by '=' is an
                // assignment, so neither is resolved.
                if (depth > 0 || (c2 < end && doc.GetCharAt(c2) is '.' or '=')) continue;

                // The offset computed here is the name's first character.
                var found = await BaseAtAsync(type, i - name.Length + 1, name);
                // Two names resolving to the same declaration add it only once.
                if (found is not null && !bases.Any(b => b.Path == found.Path && b.SelectionRange == found.SelectionRange))
                    bases.Add(found);
            }
            return bases;
        }

        private static bool RestOfLineIsBlank(TextDocument doc, int offset)
        {
            // Reaching the end of the document counts as blank.
            while (offset < doc.TextLength)
            {
                var c = doc.GetCharAt(offset);
                if (c is '\n' or '\r') return true;
                if (c == '#') return true; // a trailing comment leaves the line blank
                if (!char.IsWhiteSpace(c)) return false;
                offset++;
            }
            return true;
        }

        private static bool IsIdentifierPart(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>
        /// The type's bases from the server's type hierarchy, or read off its own
        /// declaration where no server prepares one.
        /// </summary>
        private async Task<List<BaseType>> BaseTypesAsync(LspDocumentSymbol type)
        {
            // A null answer means no server prepared a hierarchy; a non-null answer with no items
            // means there is nothing to show.
            var prepared = await _servers.PrepareHierarchyAsync(_document, OffsetOf(type.SelectionRange.Start), types: true, _cancellationToken);
            // No server at all: the source's own class list.
            if (prepared is null) return await DeclaredBasesAsync(type);
            // Only the first prepared item is used.
            if (prepared is not (var hierarchy, [var item, ..])) return [];

            // The supertypes the server gives for the type. A null answer counts as none.
            var supers = (await hierarchy.TypesAsync(item, supertypes: true, cancellationToken: _cancellationToken) ?? [])
                .Where(s => !ImplicitBases.Contains(s.Name));
            return [.. supers.Select(s => new BaseType(
                s.Name, s.Kind, s.Path!, s.SelectionRange, Title(s), hierarchy, s))];
        }

        /// <summary>The type the name at the offset resolves to, where that is a
        /// declared type other than an implicit base.</summary>
        private async Task<BaseType?> BaseAtAsync(LspDocumentSymbol type, int offset, string name)
        {
            // Implicit bases are dropped by name before any server request.
            if (ImplicitBases.Contains(name)) return null;
            if ((await _servers.DefinitionAsync(_document, offset, _cancellationToken)).Item1 is not { } location)
                return null;

            // A name resolving back onto the type's own name is no base.
            if (string.Equals(location.Path, _document.FilePath, DocumentService.PathComparison)
                && Overlaps(location.Range, type.SelectionRange))
                return null;

            // Only a class, interface or struct counts.
            var symbols = await SymbolsInAsync(location.Path);
            // The definition must land inside a class, interface or struct whose display name is
            // not an implicit base.
            if (symbols is null || Locate(symbols, location.Range.Start, null) is not ({ Kind: var k } symbol, _)
                || !TypeKinds.Contains(k) || ImplicitBases.Contains(DisplayName(symbol)))
                return null;

            var path = $"{Path.GetFileName(location.Path)}:{symbol.SelectionRange.Start.Line + 1}";
            return new(symbol.Name, symbol.Kind, location.Path, symbol.SelectionRange, $"{DisplayName(symbol)} ({path})");
        }

        private async Task<List<InheritanceTarget>> DerivedAsync(LspDocumentSymbol symbol)
        {
            // A null answer counts as no implementations.
            var elsewhere = await _servers.ImplementationsAsync(_document, OffsetOf(symbol.SelectionRange.Start), _cancellationToken) ?? [];
            var targets = new List<InheritanceTarget>();
            foreach (var location in elsewhere)
            {
                // An implementation within the symbol's own range is the symbol itself.
                if (string.Equals(location.Path, _document.FilePath, DocumentService.PathComparison) && Overlaps(location.Range, symbol.Range))
                    continue;
                // Only the target is kept; the enclosing symbol found by TargetAsync is not needed
                // here.
                targets.Add((await TargetAsync(location)).Item1);
            }
            return targets;
        }

        /// <summary>
        /// Titles a location by the symbol it falls in and also returns that symbol with its
        /// parent, which DirectBasesAsync uses to tell interfaces apart.
        /// </summary>
        private async Task<(InheritanceTarget, (LspDocumentSymbol Symbol, LspDocumentSymbol? Parent)?)> TargetAsync(LspLocation location)
        {
            var symbols = await SymbolsInAsync(location.Path);
            var inside = symbols is null ? null : Locate(symbols, location.Range.Start, null);
            var where = $"{Path.GetFileName(location.Path)}:{location.Range.Start.Line + 1}";
            // A member inside a type reads "Type.Member (file:line)", any other symbol just its
            // own name; with no symbol, the line of code itself stands as the title.
            var title = inside is (var symbol, var parent)
                ? $"{(parent is not null && TypeKinds.Contains(parent.Kind) ? DisplayName(parent) + "." + DisplayName(symbol) : DisplayName(symbol))} ({where})"
                : CodeTitle(location);
            return (new(title, location.Path, location.Range), inside);
        }

        private async Task<IReadOnlyList<LspDocumentSymbol>?> SymbolsInAsync(string path)
        {
            // The current document's symbols come from the live structure, not from the server
            // cache.
            if (string.Equals(path, _document.FilePath, DocumentService.PathComparison))
                return _owner._structure.Symbols;

            if (!_fileSymbols.TryGetValue(path, out var symbols))
                _fileSymbols[path] = symbols = await _servers.FileSymbolsAsync(_document, path, _cancellationToken);
            return symbols;
        }

        /// <summary>
        /// The line a target points at, when no symbol names it: read off the file as
        /// it stands on disk, cut to 80 characters, with its file and line number.
        /// </summary>
        private string CodeTitle(LspLocation location)
        {
            if (!_lines.TryGetValue(location.Path, out var lines))
            {
                // An unreadable file gives a title of just file and line; the failure is cached so
                // it is not retried this round.
                try { lines = File.ReadAllLines(location.Path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { lines = null; }
                _lines[location.Path] = lines;
            }
            var line = location.Range.Start.Line;
            // A line past the end of the file gives an empty code string.
            var code = lines is not null && line < lines.Length ? lines[line].Trim() : "";
            // Longer lines keep their first 77 characters plus an ellipsis, so at most 78
            // characters show.
            if (code.Length > 80) code = code[..77] + "…";
            var where = $"{Path.GetFileName(location.Path)}:{line + 1}";
            return code.Length > 0 ? $"{code} ({where})" : where;
        }
    }

    private sealed class InheritanceMargin : AbstractMargin
    {
        /// <summary>
        /// Width of the strip; single arrows sit at its centre.
        /// </summary>
        private const double Size = 16;
        /// <summary>
        /// Fill for up arrows, toward bases.
        /// </summary>
        private static readonly IBrush UpFill = new SolidColorBrush(Color.FromRgb(0x3B, 0x82, 0xF6));
        /// <summary>
        /// Fill for down arrows, toward implementors.
        /// </summary>
        private static readonly IBrush DownFill = new SolidColorBrush(Color.FromRgb(0x22, 0xA0, 0x5A));

        private readonly InheritanceMarkers _owner;
        /// <summary>
        /// Line whose tooltip is showing; 0 stands for none.
        /// </summary>
        private int _tipLine;

        public InheritanceMargin(InheritanceMarkers owner)
        {
            _owner = owner;
            Cursor = new(StandardCursorType.Hand);
        }

        /// <summary>
        /// Asks only for the width; the height comes from the layout around it.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize) => new(Size, 0);

        protected override void OnTextViewChanged(TextView? oldTextView, TextView? newTextView)
        {
            if (oldTextView is not null)
            {
                // Moves the repaint subscriptions from the old view to the new one, so only the
                // current view repaints this margin.
                oldTextView.VisualLinesChanged -= OnVisualLinesChanged;
                oldTextView.ScrollOffsetChanged -= OnVisualLinesChanged;
            }
            base.OnTextViewChanged(oldTextView, newTextView);
            if (newTextView is not null)
            {
                newTextView.VisualLinesChanged += OnVisualLinesChanged;
                newTextView.ScrollOffsetChanged += OnVisualLinesChanged;
            }
            InvalidateVisual();
        }

        private void OnVisualLinesChanged(object? sender, EventArgs e) => InvalidateVisual();

        public override void Render(DrawingContext context)
        {
            // A transparent fill across the whole strip lets pointer events land anywhere in it,
            // not only on arrows.
            context.FillRectangle(Brushes.Transparent, new(Bounds.Size));
            var view = TextView;
            // Nothing is drawn while the view's lines are being rebuilt.
            if (view is null || !view.VisualLinesValid) return;

            foreach (var visual in view.VisualLines)
            {
                // A wrapped line gets one marker, on its first visual row.
                var marker = _owner.MarkerAt(visual.FirstDocumentLine.LineNumber);
                if (marker is null) continue;

                // Centre of the first row: the line's top on screen plus half a line, capped at
                // the default line height so wrapped lines don't push the arrow down.
                var middle = visual.VisualTop - view.VerticalOffset + Math.Min(visual.Height, view.DefaultLineHeight) / 2;
                var both = marker.Bases.Count > 0 && marker.Derived.Count > 0;
                // When both arrows show, they sit side by side at 4.5 and 11.5; a single arrow
                // sits at 8, the centre of the 16-wide strip.
                if (marker.Bases.Count > 0) context.DrawGeometry(UpFill, null, Arrow(both ? 4.5 : 8, middle, up: true));
                if (marker.Derived.Count > 0) context.DrawGeometry(DownFill, null, Arrow(both ? 11.5 : 8, middle, up: false));
            }
        }

        private static Geometry Arrow(double x, double middle, bool up)
        {
            // sign flips the shape: for up arrows the tip is 6 above middle and the shaft ends 6
            // below, the reverse for down arrows.
            var sign = up ? -1 : 1;
            var geometry = new StreamGeometry();
            using var ctx = geometry.Open();
            // The head is 8 wide and reaches 1 past middle, with a 2.8-wide shaft running to the
            // other end.
            ctx.BeginFigure(new(x, middle + sign * 6), true);
            ctx.LineTo(new(x + 4, middle + sign));
            ctx.LineTo(new(x + 1.4, middle + sign));
            ctx.LineTo(new(x + 1.4, middle - sign * 6));
            ctx.LineTo(new(x - 1.4, middle - sign * 6));
            ctx.LineTo(new(x - 1.4, middle + sign));
            ctx.LineTo(new(x - 4, middle + sign));
            ctx.EndFigure(true);
            return geometry;
        }

        private int? LineAt(PointerEventArgs e)
        {
            var view = TextView;
            if (view is null || !view.VisualLinesValid) return null;
            // Screen Y plus the scroll offset gives the document-space top that the view looks
            // lines up by.
            var visual = view.GetVisualLineFromVisualTop(e.GetPosition(this).Y + view.VerticalOffset);
            return visual?.FirstDocumentLine.LineNumber;
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var line = LineAt(e) ?? 0;
            // The tooltip is updated only when the pointer crosses onto another line.
            if (line == _tipLine) return;
            _tipLine = line;

            var marker = _owner.MarkerAt(line);
            ToolTip.SetTip(this, marker is null ? null : InheritanceMarkers.Describe(marker));
            ToolTip.SetIsOpen(this, marker is not null);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            base.OnPointerExited(e);
            // Resetting the line lets the tooltip reopen when the pointer comes back to the same
            // line.
            _tipLine = 0;
            ToolTip.SetIsOpen(this, false);
        }

        protected override async void OnPointerPressed(PointerPressedEventArgs e)
        {
            base.OnPointerPressed(e);
            // Only left clicks on a line with a marker act; other presses go on to the editor.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || LineAt(e) is not { } line) return;
            var marker = _owner.MarkerAt(line);
            if (marker is null) return;

            // Marks the press handled, so the editor does not act on it as well, and closes the
            // tooltip before the menu opens or navigation starts.
            e.Handled = true;
            ToolTip.SetIsOpen(this, false);
            await _owner.ActivateAsync(marker, this);
        }
    }
}
