// A plain stand-in for macOS's CoreFoundation framework, which runs on macOS only: just the members
// that LocalFiles.Mac calls. The main queue is run by NSApplication.Main on the main thread.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace CoreFoundation;

public class DispatchQueue
{
    private readonly BlockingCollection<Action> _actions = new();

    public static DispatchQueue MainQueue { get; } = new();

    public void DispatchAsync(Action action) => _actions.Add(action);

    internal void Run(Func<bool> stopped)
    {
        while (!stopped())
        {
            _actions.Take()();
        }
    }
}

public class CFString(string value)
{
    public IntPtr Handle { get; } = Marshal.StringToHGlobalAnsi(value);
}
