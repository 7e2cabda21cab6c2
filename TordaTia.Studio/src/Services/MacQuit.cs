using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace TordaTia.Studio.Services;

/// <summary>
/// Waits for macOS to ask before quitting the application, so unsaved work
/// gets a chance to be asked about.
/// </summary>
static class MacQuit
{
    /// <summary>
    /// The Objective-C runtime. Every call below goes through it.
    /// </summary>
    private const string ObjC = "/usr/lib/libobjc.A.dylib";

    /// <summary>NSTerminateCancel / NSTerminateNow / NSTerminateLater.</summary>
    private const nuint TerminateCancel = 0, TerminateNow = 1, TerminateLater = 2;

    // A typed delegate so the runtime can build a function pointer for it.
    private delegate nuint ShouldTerminate(nint self, nint selector, nint sender);

    private static ShouldTerminate? _handler;     // rooted: Install hands macOS a raw pointer
    private static Action? _quit;
    private static Func<bool>? _closed;
    /// <summary>
    /// True between answering TerminateLater and replying to macOS. It makes Answer reply at most
    /// once.
    /// </summary>
    private static bool _pending;

    /// <returns>False off macOS, or when the application has no delegate.</returns>
    public static bool Install(Action quit, Func<bool> closed)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        // Returns zero when there is no shared NSApplication; the delegate is then never queried.
        var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        var owner = app == IntPtr.Zero ? IntPtr.Zero : Send(app, sel_registerName("delegate"));
        if (owner == IntPtr.Zero)
        {
            return false;
        }

        // The delegate's applicationShouldTerminate: is replaced, so the
        // decision comes here instead of quitting straight away.
        _quit = quit;
        _closed = closed;
        // Kept in a static field for the life of the process, so the pointer given to macOS stays
        // valid.
        _handler = OnShouldTerminate;

        // Replaced on the delegate's class, so every instance of that class is affected. "Q@:@"
        // means an unsigned integer return with self, selector and sender arguments, matching
        // ShouldTerminate.
        class_replaceMethod(object_getClass(owner), sel_registerName("applicationShouldTerminate:"),
            Marshal.GetFunctionPointerForDelegate(_handler), "Q@:@");

        return true;
    }

    private static nuint OnShouldTerminate(nint self, nint selector, nint sender)
    {
        try
        {
            // When the windows are already closed, there is nothing to ask about, so quitting goes
            // ahead.
            if (_closed?.Invoke() == true)
            {
                return TerminateNow;
            }

            Log.Write("Quit requested by macOS");
            // Set before posting, so the Answer that follows the posted quit finds a request
            // waiting.
            _pending = true;

            // The answer follows later through Answer, once the window has decided.
            Dispatcher.UIThread.Post(() => _quit?.Invoke());

            // macOS then waits for replyToApplicationShouldTerminate: before quitting or carrying
            // on.
            return TerminateLater;
        }
        catch (Exception e)
        {
            Log.Write($"Could not answer macOS's Quit: {e}");
            return TerminateCancel;
        }
    }

    /// <summary>Tells macOS the answer once it is known.</summary>
    public static void Answer(bool quit)
    {
        if (!_pending)
        {
            return;   // no request is waiting for an answer
        }

        // Cleared before replying, so a repeated Answer call does nothing.
        _pending = false;
        Log.Write(quit ? "Quit: telling macOS to go ahead" : "Quit: telling macOS it was cancelled");

        var app = Send(objc_getClass("NSApplication"), sel_registerName("sharedApplication"));
        // The reply is a BOOL, marshalled as a single byte.
        Reply(app, sel_registerName("replyToApplicationShouldTerminate:"), quit);
    }

    [DllImport(ObjC)]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC)]
    private static extern nint object_getClass(nint instance);

    [DllImport(ObjC)]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC)]
    private static extern nint class_replaceMethod(
        nint type, nint selector, nint implementation, string types);

    /// <summary>
    /// objc_msgSend is bound once per call shape. Each binding must match the arguments of the
    /// message it sends.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void Reply(nint receiver, nint selector,
        [MarshalAs(UnmanagedType.I1)] bool reply);
}
