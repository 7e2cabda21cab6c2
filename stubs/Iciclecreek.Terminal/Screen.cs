// Stand-in for Iciclecreek.Terminal's screen model: the character grid a VT100-style stream writes
// into (cursor moves, erasing, scrolling into a bounded scrollback); colours and attributes are read
// and dropped.
using System.Text;

namespace Iciclecreek.Terminal;

internal sealed class Screen
{
    private readonly Decoder _utf8 = Encoding.UTF8.GetDecoder();
    private readonly List<char[]> _history = [];
    private char[][] _lines;
    private State _state;
    private readonly StringBuilder _sequence = new();

    private enum State { Text, Escape, Csi, Osc, OscEscape, Charset }

    public Screen(int columns, int rows, int scrollback)
    {
        Columns = columns;
        Rows = rows;
        Scrollback = scrollback;
        _lines = Blank(rows, columns);
    }

    public int Columns { get; private set; }
    public int Rows { get; private set; }
    public int Scrollback { get; set; }
    public int CursorRow { get; private set; }
    public int CursorColumn { get; private set; }

    /// <summary>Lines scrolled off the top, oldest first.</summary>
    public IReadOnlyList<char[]> History => _history;

    public IReadOnlyList<char[]> Lines => _lines;

    /// <summary>The visible screen as text, trailing blanks cut.</summary>
    public string Text => string.Join("\n", _lines.Select(l => new string(l).TrimEnd())).TrimEnd('\n');

    private static char[][] Blank(int rows, int columns) =>
        Enumerable.Range(0, rows).Select(_ => BlankLine(columns)).ToArray();

    private static char[] BlankLine(int columns) => Enumerable.Repeat(' ', columns).ToArray();

    public void Resize(int columns, int rows)
    {
        if (columns == Columns && rows == Rows) return;
        // Rows that no longer fit at the bottom push the top ones into the history.
        var lines = _lines.ToList();
        while (CursorRow >= rows && lines.Count > 0)
        {
            Remember(lines[0]);
            lines.RemoveAt(0);
            CursorRow--;
        }
        var resized = Blank(rows, columns);
        for (var row = 0; row < Math.Min(rows, lines.Count); row++)
            Array.Copy(lines[row], resized[row], Math.Min(columns, lines[row].Length));
        _lines = resized;
        Columns = columns;
        Rows = rows;
        CursorRow = Math.Clamp(CursorRow, 0, rows - 1);
        CursorColumn = Math.Clamp(CursorColumn, 0, columns - 1);
    }

    public void Write(ReadOnlySpan<byte> bytes)
    {
        var chars = new char[_utf8.GetCharCount(bytes, flush: false)];
        _utf8.GetChars(bytes, chars, flush: false);
        foreach (var c in chars) Put(c);
    }

    private void Put(char c)
    {
        switch (_state)
        {
            case State.Escape:
                _state = c switch { '[' => State.Csi, ']' => State.Osc, '(' or ')' => State.Charset, _ => State.Text };
                _sequence.Clear();
                if (c == 'M') ReverseIndex();
                return;
            case State.Charset:
                _state = State.Text;
                return;
            case State.Osc:
                // A title or similar, ended by BEL or ESC \; nothing of it is kept.
                if (c == '\a') _state = State.Text;
                else if (c == '\x1b') _state = State.OscEscape;
                return;
            case State.OscEscape:
                _state = State.Text;
                return;
            case State.Csi:
                if (c is >= '@' and <= '~')
                {
                    _state = State.Text;
                    Csi(_sequence.ToString(), c);
                }
                else _sequence.Append(c);
                return;
        }

        switch (c)
        {
            case '\x1b': _state = State.Escape; break;
            case '\r': CursorColumn = 0; break;
            // A line feed also returns the carriage, as the pseudo-terminal leaves its output raw.
            case '\n' or '\v' or '\f': CursorColumn = 0; LineFeed(); break;
            case '\b': CursorColumn = Math.Max(0, CursorColumn - 1); break;
            case '\t': CursorColumn = Math.Min(Columns - 1, (CursorColumn / 8 + 1) * 8); break;
            case < ' ' or '\x7f': break;
            default:
                if (CursorColumn >= Columns)
                {
                    CursorColumn = 0;
                    LineFeed();
                }
                _lines[CursorRow][CursorColumn++] = c;
                break;
        }
    }

    private void LineFeed()
    {
        if (CursorRow < Rows - 1)
        {
            CursorRow++;
            return;
        }
        Remember(_lines[0]);
        Array.Copy(_lines, 1, _lines, 0, Rows - 1);
        _lines[Rows - 1] = BlankLine(Columns);
    }

    private void ReverseIndex()
    {
        if (CursorRow > 0)
        {
            CursorRow--;
            return;
        }
        Array.Copy(_lines, 0, _lines, 1, Rows - 1);
        _lines[0] = BlankLine(Columns);
    }

    private void Remember(char[] line)
    {
        _history.Add(line);
        if (_history.Count > Scrollback) _history.RemoveRange(0, _history.Count - Scrollback);
    }

    private void Csi(string parameters, char command)
    {
        var isPrivate = parameters.StartsWith('?');
        var numbers = parameters.TrimStart('?', '>', '=').Split(';')
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        int Arg(int index, int fallback) => index < numbers.Length && numbers[index] > 0 ? numbers[index] : fallback;
        var line = _lines[CursorRow];

        // Commands not listed here do nothing; r is one of them, so scrolling always moves the
        // whole screen, where an xterm limits it to the region that r sets.
        switch (command)
        {
            case 'A': CursorRow = Math.Max(0, CursorRow - Arg(0, 1)); break;
            case 'B' or 'e': CursorRow = Math.Min(Rows - 1, CursorRow + Arg(0, 1)); break;
            case 'C' or 'a': CursorColumn = Math.Min(Columns - 1, CursorColumn + Arg(0, 1)); break;
            case 'D': CursorColumn = Math.Max(0, CursorColumn - Arg(0, 1)); break;
            case 'E': CursorRow = Math.Min(Rows - 1, CursorRow + Arg(0, 1)); CursorColumn = 0; break;
            case 'F': CursorRow = Math.Max(0, CursorRow - Arg(0, 1)); CursorColumn = 0; break;
            case 'G' or '`': CursorColumn = Math.Clamp(Arg(0, 1) - 1, 0, Columns - 1); break;
            case 'd': CursorRow = Math.Clamp(Arg(0, 1) - 1, 0, Rows - 1); break;
            case 'H' or 'f':
                CursorRow = Math.Clamp(Arg(0, 1) - 1, 0, Rows - 1);
                CursorColumn = Math.Clamp(Arg(1, 1) - 1, 0, Columns - 1);
                break;
            case 'J':
                var mode = Arg(0, 0);
                if (mode is 0 or 1) Array.Fill(line, ' ', mode == 0 ? CursorColumn : 0, mode == 0 ? Columns - CursorColumn : Math.Min(CursorColumn + 1, Columns));
                for (var row = 0; row < Rows; row++)
                    if (mode >= 2 || (mode == 0 && row > CursorRow) || (mode == 1 && row < CursorRow))
                        _lines[row] = BlankLine(Columns);
                if (mode == 3) _history.Clear();
                break;
            case 'K':
                var from = Arg(0, 0) == 0 ? CursorColumn : 0;
                var to = Arg(0, 0) == 1 ? CursorColumn + 1 : Columns;
                Array.Fill(line, ' ', from, Math.Max(0, Math.Min(to, Columns) - from));
                break;
            case 'X':
                Array.Fill(line, ' ', CursorColumn, Math.Min(Arg(0, 1), Columns - CursorColumn));
                break;
            case 'P':
                var count = Math.Min(Arg(0, 1), Columns - CursorColumn);
                Array.Copy(line, CursorColumn + count, line, CursorColumn, Columns - CursorColumn - count);
                Array.Fill(line, ' ', Columns - count, count);
                break;
            case '@':
                var inserted = Math.Min(Arg(0, 1), Columns - CursorColumn);
                Array.Copy(line, CursorColumn, line, CursorColumn + inserted, Columns - CursorColumn - inserted);
                Array.Fill(line, ' ', CursorColumn, inserted);
                break;
            case 'L' or 'M':
                for (var n = Math.Min(Arg(0, 1), Rows - CursorRow); n > 0; n--)
                {
                    var lines = _lines.ToList();
                    if (command == 'L')
                    {
                        lines.Insert(CursorRow, BlankLine(Columns));
                        lines.RemoveAt(Rows);
                    }
                    else
                    {
                        lines.RemoveAt(CursorRow);
                        lines.Add(BlankLine(Columns));
                    }
                    _lines = lines.ToArray();
                }
                break;
            case 'S':
                for (var n = Arg(0, 1); n > 0; n--)
                {
                    var row = CursorRow;
                    CursorRow = Rows - 1;
                    LineFeed();
                    CursorRow = row;
                }
                break;
            // Leaving the alternate screen here gives a blank one, so the output shown before the
            // full-screen program is gone, unlike an xterm, which keeps the main screen and cursor
            // on entering and restores them on leaving.
            case 'h' or 'l' when isPrivate && numbers.Contains(1049):
                // The alternate screen of full-screen programs: entering or leaving starts a clean one.
                _lines = Blank(Rows, Columns);
                CursorRow = CursorColumn = 0;
                break;
        }
    }
}
