// Stand-in for Iciclecreek.Terminal's TerminalControl: a terminal control running a process in a
// pseudo-terminal (Porta.Pty); its output is drawn as a character grid, typed keys are sent to it.
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Porta.Pty;

namespace Iciclecreek.Terminal;

/// <summary>The process in a terminal ended.</summary>
public sealed class ProcessExitedEventArgs(int exitCode) : EventArgs
{
    public int ExitCode { get; } = exitCode;
}

public class TerminalControl : TemplatedControl
{
    private readonly object _gate = new();
    private readonly Screen _screen = new(80, 24, 1000);
    private IPtyConnection? _connection;
    private Size _cell = new(8, 16);
    private int _scroll; // lines back into the history

    public TerminalControl()
    {
        Focusable = true;
        ClipToBounds = true;
        // A template of its own, so the control is templated (and says so) in any theme.
        Template = new FuncControlTemplate<TerminalControl>((_, _) => new Panel());
    }

    /// <summary>How many lines scrolled off the top are kept.</summary>
    public int BufferSize
    {
        get => _screen.Scrollback;
        set { lock (_gate) _screen.Scrollback = value; }
    }

    /// <summary>Set over the inherited environment of the process launched next.</summary>
    public IDictionary<string, string> EnvironmentVariables { get; set; } = new Dictionary<string, string>();

    public Color CursorColor { get; set; } = Colors.Gray;

    public IBrush? SelectionBrush { get; set; }

    /// <summary>Whether a process runs in the terminal now.</summary>
    public bool IsLive { get; private set; }

    public event EventHandler<ProcessExitedEventArgs>? ProcessExited;

    /// <summary>The visible screen as text, for reading the output back.</summary>
    internal string ScreenText
    {
        get { lock (_gate) return _screen.Text; }
    }

    /// <summary>Starts <paramref name="file"/> in a new pseudo-terminal sized to the control.</summary>
    public void LaunchProcess(string directory, string file, string[] arguments)
    {
        int columns, rows;
        lock (_gate)
        {
            columns = _screen.Columns;
            rows = _screen.Rows;
        }
        var options = new PtyOptions
        {
            Name = Path.GetFileName(file),
            App = file,
            CommandLine = arguments,
            Cwd = directory,
            Cols = columns,
            Rows = rows,
            Environment = new Dictionary<string, string>(EnvironmentVariables),
        };
        // Off the UI thread, so the spawn never waits on the thread it was called from.
        var connection = Task.Run(() => PtyProvider.SpawnAsync(options, CancellationToken.None)).GetAwaiter().GetResult();
        _connection = connection;
        IsLive = true;
        connection.ProcessExited += (_, e) => Exited(e.ExitCode);
        _ = Task.Run(() => ReadAsync(connection));
    }

    /// <summary>Reported once, whichever of the exit event and the end of the output comes first.</summary>
    private void Exited(int exitCode)
    {
        lock (_gate)
        {
            if (!IsLive) return;
            IsLive = false;
        }
        ProcessExited?.Invoke(this, new ProcessExitedEventArgs(exitCode));
    }

    /// <summary>Ends the process.</summary>
    public void Kill() => _connection?.Kill();

    private async Task ReadAsync(IPtyConnection connection)
    {
        var buffer = new byte[8192];
        try
        {
            int read;
            while ((read = await connection.ReaderStream.ReadAsync(buffer)) > 0)
            {
                lock (_gate) _screen.Write(buffer.AsSpan(0, read));
                Dispatcher.UIThread.Post(InvalidateVisual);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The pseudo-terminal closes with the process.
        }

        // The output ends when the process has gone; the wait collects its exit code.
        connection.WaitForExit(2000);
        Exited(connection.ExitCode);
    }

    private void Send(string text)
    {
        if (_connection is not { } connection || !IsLive) return;
        _scroll = 0;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            connection.WriterStream.Write(bytes);
            connection.WriterStream.Flush();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
    }

    // ---------------------------------------------------------------- input

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        if (string.IsNullOrEmpty(e.Text)) return;
        Send(e.Text);
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        string? sequence = e.Key switch
        {
            Key.Enter => "\r",
            Key.Back => "\x7f",
            Key.Tab => "\t",
            Key.Escape => "\x1b",
            Key.Up => "\x1b[A",
            Key.Down => "\x1b[B",
            Key.Right => "\x1b[C",
            Key.Left => "\x1b[D",
            Key.Home => "\x1b[H",
            Key.End => "\x1b[F",
            Key.Delete => "\x1b[3~",
            Key.PageUp => "\x1b[5~",
            Key.PageDown => "\x1b[6~",
            _ => null,
        };
        // Ctrl with a letter is the control character of that letter: Ctrl+C is 3.
        if (sequence is null && e.KeyModifiers == KeyModifiers.Control && e.Key is >= Key.A and <= Key.Z)
            sequence = ((char)(e.Key - Key.A + 1)).ToString();
        if (sequence is null) return;
        Send(sequence);
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        Focus();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        lock (_gate) _scroll = Math.Clamp(_scroll + (int)Math.Round(e.Delta.Y * 3), 0, _screen.History.Count);
        InvalidateVisual();
        e.Handled = true;
    }

    // ---------------------------------------------------------------- layout and drawing

    private Typeface Face => new(FontFamily);

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        var sample = new FormattedText("M", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, FontSize, null);
        _cell = new Size(Math.Max(1, sample.WidthIncludingTrailingWhitespace), Math.Max(1, sample.Height));
        var columns = Math.Max(2, (int)((e.NewSize.Width - 8) / _cell.Width));
        var rows = Math.Max(1, (int)((e.NewSize.Height - 8) / _cell.Height));
        lock (_gate) _screen.Resize(columns, rows);
        try { _connection?.Resize(columns, rows); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
        InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        if (Background is { } background) context.FillRectangle(background, new Rect(Bounds.Size));
        var foreground = Foreground ?? Brushes.Gray;
        lock (_gate)
        {
            // With the view scrolled back, the top rows come from the history.
            var history = _screen.History;
            var lines = history.Skip(history.Count - _scroll).Concat(_screen.Lines).Take(_screen.Rows).ToList();
            for (var row = 0; row < lines.Count; row++)
            {
                var text = new string(lines[row]).TrimEnd();
                if (text.Length == 0) continue;
                var formatted = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Face, FontSize, foreground);
                context.DrawText(formatted, new Point(4, 4 + row * _cell.Height));
            }
            if (IsLive && _scroll == 0)
            {
                var cursor = new Rect(4 + Math.Min(_screen.CursorColumn, _screen.Columns - 1) * _cell.Width,
                    4 + _screen.CursorRow * _cell.Height, _cell.Width, _cell.Height);
                if (IsFocused) context.FillRectangle(new SolidColorBrush(CursorColor, 0.6), cursor);
                else context.DrawRectangle(new Pen(new SolidColorBrush(CursorColor)), cursor);
            }
        }
    }
}
