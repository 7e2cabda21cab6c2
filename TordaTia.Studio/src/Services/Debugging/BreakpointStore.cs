/*
 * Keeps per-file breakpoints and watch expressions for one root folder and persists them in the
 * settings store under a key derived from that folder. SetRoot loads the folder's data, preferring
 * detailed breakpoints and otherwise converting plain line lists, and then raises both events.
 * Each later change goes through Save or SaveWatches, which write the folder's whole state, call
 * _settings.Save, and then raise Changed or WatchesChanged. Changed carries the affected path, or
 * an empty string when several files may have changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TordaTia.Studio.Services.Debugging;

internal sealed class BreakpointStore
{
    // Linux paths are case-sensitive; elsewhere two spellings differing only in case name the same file.
    private static readonly System.StringComparer PathComparer
        = System.OperatingSystem.IsLinux() ? System.StringComparer.Ordinal : System.StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// _files maps each file path to its breakpoints, sorted by line with at most one per line;
    /// _key is the settings key of the current root and stays empty until SetRoot runs.
    /// </summary>
    private TordaTia.Core.SettingsStore _settings; private Dictionary<string, List<TordaTia.Core.Breakpoint>> _files = new(PathComparer); private List<string> _watches = []; private string _key = "";
    public BreakpointStore(TordaTia.Core.SettingsStore settings) => _settings = settings;
    public event Action<string>? Changed;
    public event Action? WatchesChanged;
    public IReadOnlyList<string> Watches => _watches;
    /// <summary>
    /// Input is trimmed, so " x " and "x" count as one watch; blank or duplicate input returns
    /// without saving.
    /// </summary>
    public void AddWatch(string expression) { expression = expression.Trim(); if (expression.Length == 0 || _watches.Contains(expression)) return; _watches.Add(expression); SaveWatches(); }
    public void RemoveWatch(string expression) { if (_watches.Remove(expression)) SaveWatches(); }
    /// <summary>
    /// An empty watch list removes the folder's entry instead of storing an empty array.
    /// </summary>
    private void SaveWatches() { if (_watches.Count == 0) _settings.Current.Watches.Remove(_key); else _settings.Current.Watches[_key] = [.. _watches]; _settings.Save(); WatchesChanged?.Invoke(); }
    public IEnumerable<string> Files => _files.Keys;
    public int Count => _files.Values.Sum(l => l.Count);
    public void SetRoot(string? root)
    {
        // Outside Linux the folder's case is not significant, so the key is upper-cased there.
        _key = root is null ? "" : OperatingSystem.IsLinux() ? System.IO.Path.GetFullPath(root) : System.IO.Path.GetFullPath(root).ToUpperInvariant();
        _files = new(PathComparer);
        // Detailed entries win when both forms exist; either way, lines of zero or below are
        // dropped, only the first breakpoint on each line is kept, and the list is sorted.
        if (_settings.Current.BreakpointDetails.TryGetValue(_key, out var details))
            foreach (var (path, breakpoints) in details)
                _files[path] = breakpoints.Where(b => b.Line > 0).DistinctBy(b => b.Line).OrderBy(b => b.Line).ToList();
        else if (_settings.Current.Breakpoints.TryGetValue(_key, out var saved))
            foreach (var (path, lines) in saved)
                // Folders saved by the older store hold plain line lists; shape them into breakpoints.
                _files[path] = lines.Where(l => l > 0).Distinct().Order().Select(l => new TordaTia.Core.Breakpoint { Line = l }).ToList();
        // Files left with no breakpoints after filtering are dropped, so Files only lists paths
        // that still have breakpoints.
        _files = new(_files.Where(f => f.Value.Count > 0), PathComparer);
        _watches = _settings.Current.Watches.TryGetValue(_key, out var watches) ? [.. watches] : [];
        Changed?.Invoke(""); WatchesChanged?.Invoke();
    }
    /// <summary>
    /// Returns the stored list itself, not a copy; an unknown path yields an empty list.
    /// </summary>
    public IReadOnlyList<TordaTia.Core.Breakpoint> In(string path) => _files.TryGetValue(path, out var breakpoints) ? breakpoints : [];
    public IReadOnlyCollection<int> LinesIn(string path) => [.. In(path).Select(b => b.Line)];
    public TordaTia.Core.Breakpoint? At(string path, int line) => In(path).FirstOrDefault(b => b.Line == line);
    public bool Contains(string path, int line) => At(path, line) is not null;
    /// <summary>
    /// Returns true when a breakpoint was added and false when the one on that line was removed.
    /// </summary>
    public bool Toggle(string path, int line)
    {
        if (!_files.TryGetValue(path, out var breakpoints)) _files[path] = breakpoints = [];
        var existing = breakpoints.FirstOrDefault(b => b.Line == line);
        if (existing is not null) { breakpoints.Remove(existing); Save(path); return false; }
        breakpoints.Add(new TordaTia.Core.Breakpoint { Line = line });
        breakpoints.Sort((a, b) => a.Line.CompareTo(b.Line));
        Save(path);
        return true;
    }
    /// <summary>Saves the breakpoint's settings, clearing any that were left blank and trimming the rest.</summary>
    public void Update(string path, TordaTia.Core.Breakpoint breakpoint)
    {
        breakpoint.Condition = Blank(breakpoint.Condition);
        breakpoint.HitCondition = Blank(breakpoint.HitCondition);
        breakpoint.LogMessage = Blank(breakpoint.LogMessage);
        Save(path);
    }

    /// <summary>
    /// Turns "  x &gt; 1 " into "x &gt; 1", and whitespace-only text into null.
    /// </summary>
    private static string? Blank(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Moves the breakpoints the session reports as bound to other lines onto those lines.</summary>
    public void SetLines(string path, IReadOnlyList<(TordaTia.Core.Breakpoint Breakpoint, int Line)> moved)
    {
        // Nothing is saved when the file is unknown or every reported line equals the breakpoint's
        // current one.
        if (!_files.TryGetValue(path, out var breakpoints) || moved.All(m => m.Breakpoint.Line == m.Line)) return;
        foreach (var (breakpoint, line) in moved) breakpoint.Line = line;
        // When two breakpoints land on one line, the earlier one in the list is kept; a breakpoint
        // moved to a line of zero or below is dropped.
        _files[path] = breakpoints.Where(b => b.Line > 0).DistinctBy(b => b.Line).OrderBy(b => b.Line).ToList();
        Save(path);
    }
    public void Rename(string oldPath, string newPath)
    {
        // Matches the path itself and anything beneath it, ignoring case; ToList snapshots the
        // keys because the loop changes the dictionary. Renaming /src to /lib moves /src/a.cs to
        // /lib/a.cs but leaves /srcx/a.cs alone.
        foreach (var key in _files.Keys.Where(p => p.Equals(oldPath, System.StringComparison.OrdinalIgnoreCase) || p.StartsWith(oldPath + System.IO.Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _files.Remove(key, out var lines);
            _files[newPath + key[oldPath.Length..]] = lines!;
        }
        Save("");
    }
    public void Clear()
    {
        _files.Clear();
        Save("");
    }
    private void Save(string changed)
    {
        // Files whose last breakpoint was toggled off are pruned here.
        foreach (var key in _files.Where(f => f.Value.Count == 0).Select(f => f.Key).ToList()) _files.Remove(key);
        // From this point the folder is stored only in the detailed form, so the plain-list entry
        // never takes precedence again.
        _settings.Current.Breakpoints.Remove(_key);
        if (_files.Count == 0) _settings.Current.BreakpointDetails.Remove(_key);
        else _settings.Current.BreakpointDetails[_key] = _files.ToDictionary(f => f.Key, f => f.Value.ToList());
        _settings.Save(); Changed?.Invoke(changed);
    }
}
