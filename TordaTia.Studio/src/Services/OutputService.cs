using System.Collections.ObjectModel;
using AvaloniaEdit.Document;
using RiverBirch;
using RiverBirch.Avalonia;
using TordaTia.Sdk;

namespace TordaTia.Studio.Services;

/// <summary>The host's output panes, TordaTia Studio's <see cref="IOutputService"/> implementation.</summary>
internal sealed class OutputService : IOutputService
{
    private readonly IUiThread _ui;
    /// <summary>
    /// Pane names ignore case, so "general" returns the General pane.
    /// </summary>
    private readonly Dictionary<string, OutputPane> _panes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The panes, oldest first, the tool window's tabs in that order.</summary>
    public ObservableCollection<OutputPane> Panes { get; } = new();

    /// <summary>
    /// Takes the <see cref="IUiThread"/> the panes' documents are touched on; without one, Avalonia's UI
    /// thread is used.
    /// </summary>
    public OutputService(IUiThread? ui = null)
    {
        _ui = ui ?? AvaloniaUiThread.Instance;
        // The cast holds because GetPane only ever creates OutputPane.
        General = (OutputPane)GetPane("General");
    }

    /// <summary>Created with the service, for the output with no pane of its own.</summary>
    public OutputPane General { get; }

    /// <summary>Raised on the UI thread when a pane asks to be shown.</summary>
    public event Action<OutputPane>? ActivationRequested;

    public IOutputPane GetPane(string name)
    {
        // The dictionary and the observable collection are only touched on the UI thread. Invoke
        // waits so the caller still gets the pane.
        if (!_ui.IsCurrent)
        {
            return _ui.Invoke(() => GetPane(name));
        }

        if (!_panes.TryGetValue(name, out var pane))
        {
            // ActivationRequested is read when the pane asks to be shown, so handlers added later
            // still get the request.
            pane = new OutputPane(name, _ui, p => ActivationRequested?.Invoke(p));
            _panes.Add(name, pane);
            // Added alongside the dictionary entry so the tabs stay in creation order.
            Panes.Add(pane);
        }
        return pane;
    }
}

/// <summary>One output window's text, an AvaloniaEdit document, which is what the code editor itself is built on.</summary>
internal sealed class OutputPane : IOutputPane
{
    private readonly string _name;
    private readonly IUiThread _ui;
    private readonly Action<OutputPane> _activate;

    public OutputPane(string name, IUiThread ui, Action<OutputPane> activate)
    {
        _name = name;
        _ui = ui;
        _activate = activate;
        Document = new TextDocument();
    }

    public string Name => _name;

    /// <summary>What the output window's editor is bound to.</summary>
    public TextDocument Document { get; }

    /// <summary>
    /// Write is posted to the UI thread and returns before the text is in the document.
    /// </summary>
    public void Write(string text)
        => _ui.Post(() => Document.Insert(Document.TextLength, text));

    public void WriteLine(string text = "") => Write(text + Environment.NewLine);

    /// <summary>
    /// Clear is posted like writes rather than run at once.
    /// </summary>
    public void Clear() => _ui.Post(() => Document.Text = string.Empty);

    /// <summary>Asks, on the UI thread, for the output window to show this pane.</summary>
    public void Activate() => _ui.Post(() => _activate(this));

    public override string ToString() => _name;
}
