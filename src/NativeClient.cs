using System.Runtime.InteropServices;
using System.Text.Json;

namespace PelroVel;

/// <summary>
/// The managed side of the PelroVel native core (PelroVelCore.dll, libPelroVelCore.so elsewhere).
/// Native calls are made one at a time under a lock, because the async members run them on the
/// thread pool while the dispatcher polls. A call the core refuses throws with the core's own
/// error text.
/// </summary>
internal sealed class NativeClient
{
    private const string Core = "PelroVelCore";
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private readonly object gate = new();
    /// <summary>
    /// Held while registered, so the collector never frees the delegate the core calls back.
    /// </summary>
    private Signal? signal;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void Signal(int kind);

    internal Task OpenAsync(bool smoke) => Task.Run(() => Call(() => pv_open(smoke ? 1 : 0)));

    /// <summary>
    /// The callback may run on any thread, including inside another native call.
    /// </summary>
    internal void StartUpdates(Action<int> callback)
    {
        lock (gate)
        {
            signal = kind => callback(kind);
            pv_set_callback(signal);
        }
    }

    internal void CancelUpdates()
    {
        lock (gate)
        {
            pv_set_callback(null);
            signal = null;
        }
    }

    internal Snapshot Read()
    {
        string json;
        lock (gate)
        {
            var text = pv_read();
            json = text == IntPtr.Zero ? throw Failure() : Marshal.PtrToStringUTF8(text)!;
        }
        return JsonSerializer.Deserialize<Snapshot>(json, Json)!;
    }

    internal void Command(int kind, string argument, bool flag) => Call(() => pv_command(kind, argument, flag ? 1 : 0));
    internal void LogGettingStarted(string name) => Call(() => pv_log_getting_started(name));
    internal Task SaveAsync() => Task.Run(() => Call(pv_save));

    internal bool UpdatePending
    {
        get { lock (gate) return pv_update_pending() != 0; }
    }

    internal void DeclineUpdate() { lock (gate) pv_decline_update(); }
    internal Task CloseViewerAsync() => Task.Run(() => Call(pv_close_viewer));
    internal Task PrepareAsync() => Task.Run(() => Call(pv_prepare));
    internal Task RecoverAsync() => Task.Run(() => Call(pv_recover));
    internal Task CloseAsync() => Task.Run(() => Call(pv_close));

    private void Call(Func<int> call)
    {
        lock (gate)
            if (call() != 0)
                throw Failure();
    }

    private static InvalidOperationException Failure() => new(Marshal.PtrToStringUTF8(pv_error()));

    [DllImport(Core)] private static extern int pv_open(int smoke);
    [DllImport(Core)] private static extern IntPtr pv_error();
    [DllImport(Core)] private static extern IntPtr pv_read();
    [DllImport(Core)] private static extern int pv_command(int kind, [MarshalAs(UnmanagedType.LPUTF8Str)] string argument, int flag);
    [DllImport(Core)] private static extern int pv_log_getting_started([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    [DllImport(Core)] private static extern int pv_save();
    [DllImport(Core)] private static extern int pv_update_pending();
    [DllImport(Core)] private static extern void pv_decline_update();
    [DllImport(Core)] private static extern int pv_close_viewer();
    [DllImport(Core)] private static extern int pv_prepare();
    [DllImport(Core)] private static extern int pv_recover();
    [DllImport(Core)] private static extern int pv_close();
    [DllImport(Core)] private static extern void pv_set_callback(Signal? callback);
}
