using System;
using System.Threading.Tasks;

namespace RiverBirch;

/// The UI thread: work posted to it, run on it and awaited, and timers that tick on it
public interface IUiThread
{
    /// whether this is the UI thread
    bool IsCurrent { get; }

    void Post(Action action);

    Task InvokeAsync(Action action);

    Task<T> InvokeAsync<T>(Func<T> work);

    Task InvokeAsync(Func<Task> work);

    Task<T> InvokeAsync<T>(Func<Task<T>> work);

    T Invoke<T>(Func<T> work);

    /// Lets the UI thread draw and take input before the rest of the caller runs
    Task YieldAsync();

    /// A timer that ticks on the UI thread; made stopped
    IUiTimer CreateTimer(TimeSpan interval, Action tick);
}
