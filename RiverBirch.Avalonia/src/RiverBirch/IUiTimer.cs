using System;

namespace RiverBirch;

/// A timer that ticks on the UI thread
public interface IUiTimer
{
    TimeSpan Interval { get; set; }

    bool IsRunning { get; }

    void Start();

    void Stop();
}
