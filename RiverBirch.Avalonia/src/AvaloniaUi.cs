using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace RiverBirch.Avalonia;

/// The doorway for an Avalonia app: the UI thread and the rest of the device to it
public static class AvaloniaUi
{
    /// The app's services, for a window
    public static UiServices For(TopLevel window) => For(() => window);

    /// The app's services, for a window that doesn't exist yet when they're made. Almost every
    /// window has something to do the moment it opens, and no window is alive inside its own
    /// constructor, so the function is asked when something opens rather than when they're made
    public static UiServices For(Func<TopLevel> window) => new(
        AvaloniaUiThread.Instance,
        new AvaloniaFilePicker(window),
        new AvaloniaClipboard(window),
        new AvaloniaLauncher(window),
        new AvaloniaDialogs(window));

    /// <summary>
    /// Called on every use rather than once, so a window that has opened since is found. A null
    /// from the function becomes an InvalidOperationException here, not a null reference deeper in.
    /// </summary>
    internal static TopLevel Require(Func<TopLevel> window) =>
        window() ?? throw new System.InvalidOperationException("There's no window to show this over.");
}

/// The UI thread, on Avalonia's dispatcher. YieldAsync goes at Background priority, below
/// input and redraw, so a burst of these can't bury the paint.
public sealed class AvaloniaUiThread : IUiThread
{
    public static readonly AvaloniaUiThread Instance = new();

    /// <summary>
    /// Private, so Instance is the only one; all of them would wrap the same dispatcher anyway.
    /// </summary>
    private AvaloniaUiThread() { }

    /// whether this is the UI thread
    public bool IsCurrent => global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess();

    public void Post(Action action) => global::Avalonia.Threading.Dispatcher.UIThread.Post(action);

    public Task InvokeAsync(Action action) => global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(action).GetTask();

    public Task<T> InvokeAsync<T>(Func<T> work) => global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(work).GetTask();

    /// <summary>
    /// Unlike the Action overloads, this task finishes when the task returned by work finishes, not
    /// when work merely returns it.
    /// </summary>
    public Task InvokeAsync(Func<Task> work) => global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(work);

    public Task<T> InvokeAsync<T>(Func<Task<T>> work) => global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(work);

    /// <summary>
    /// On the UI thread the work runs directly, without going through the dispatcher. From any
    /// other thread the caller blocks until the UI thread has run it.
    /// </summary>
    public T Invoke<T>(Func<T> work) =>
        global::Avalonia.Threading.Dispatcher.UIThread.CheckAccess()
            ? work()
            : global::Avalonia.Threading.Dispatcher.UIThread.Invoke(work);

    public Task YieldAsync() =>
        global::Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(static () => { },
            global::Avalonia.Threading.DispatcherPriority.Background).GetTask();

    public IUiTimer CreateTimer(TimeSpan interval, Action tick) => new Timer(interval, tick);

    private sealed class Timer : IUiTimer, IDisposable
    {
        private readonly global::Avalonia.Threading.DispatcherTimer _timer;
        private readonly EventHandler _tick;
        private bool _disposed;

        public Timer(TimeSpan interval, Action tick)
        {
            // Kept in a field so Dispose can remove this same delegate instance; a new lambda
            // there would unsubscribe nothing.
            _tick = (_, _) => tick();
            _timer = new global::Avalonia.Threading.DispatcherTimer { Interval = interval };
            _timer.Tick += _tick;
        }

        public TimeSpan Interval { get => _timer.Interval; set => _timer.Interval = value; }

        public bool IsRunning => _timer.IsEnabled;

        public void Start()
        {
            // Start after Dispose does nothing, so a timer whose handler is gone can't run again.
            // Stop still works after Dispose.
            if (!_disposed)
            {
                _timer.Start();
            }
        }

        public void Stop() => _timer.Stop();

        public void Dispose()
        {
            // Set first, so any Start from here on is ignored.
            _disposed = true;
            // -= so the handler can't be reached through the timer once it's gone
            _timer.Stop();
            _timer.Tick -= _tick;
        }
    }
}
