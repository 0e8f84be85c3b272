using System.Diagnostics;

namespace PelroVel;

/// <summary>
/// The --smoke checks of the Info page: frame rates from the native counters, their reset on a
/// new session, the host and viewer labels and the codec labels, at normal and minimum size.
/// </summary>
internal static class InfoPageChecks
{
    internal static void Run(ShellViewModel model, MainWindow window, Action<string> render)
    {
        void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        // Explicit timestamps make the sampling window exact: Stopwatch.Frequency ticks are one second.
        long start = Stopwatch.GetTimestamp(), second = Stopwatch.Frequency;
        // Each sample is a new snapshot, as the core sends them; the model keeps the previous one as
        // its baseline.
        Snapshot Session(long session, ulong frames, bool host = false) => new()
        {
            Status = "Connected to Studio iMac", Streaming = true, Busy = true, SessionId = session,
            BeingRemotelyControlled = host, RemoteDeviceName = "Studio iMac", VideoWidth = 2560, VideoHeight = 1440,
            VideoCodec = host ? "h264" : "h265", VideoChroma = host ? "420" : "444", VideoHardware = !host,
            MediaTransportVersion = host ? 1 : 2, MeasuredControlRttMs = 12.3,
            ReceivedImages = frames, DecodedImages = frames, RenderedImages = frames,
            EncodedImages = host ? frames : 0, SentImages = host ? frames : 0
        };
        model.Navigate.Execute("info");
        model.ApplySnapshotForTest(Session(7, 100), start);
        Require(model.InfoPage && model.InfoStatus == "Connected to Studio iMac" && model.InfoDevice == "Studio iMac", "Info shows the session");
        Require(model.InfoRole == "Decoding (Viewer)" && model.InfoFrameRate == "Receive — · Decode — FPS", "The first sample is only the baseline");
        Require(model.InfoCodec == "HEVC (H.265) · 4:4:4 · Hardware" && model.InfoResolution == "2560 × 1440"
            && model.InfoTransport == "RTP (WebRTC / SRTP)" && model.InfoLatency == "12.3 ms", "Viewer video labels");
        // Half a second is too short a window: the baseline stays where it was.
        model.ApplySnapshotForTest(Session(7, 130), start + second / 2);
        Require(model.InfoFrameRate == "Receive — · Decode — FPS", "Rates wait for a full second");
        model.ApplySnapshotForTest(Session(7, 160), start + second * 12 / 10);
        Require(model.InfoFrameRate == "Receive 50.0 · Decode 50.0 FPS" && model.InfoRenderFps == "50.0", "60 frames in 1.2 s give 50.0 FPS");
        render("info");
        var previousWidth = window.Width;
        var previousHeight = window.Height;
        window.Width = window.MinWidth;
        window.Height = window.MinHeight;
        render("info-minimum");
        window.Width = previousWidth;
        window.Height = previousHeight;

        // A counter that restarts below the baseline is a rate of zero, never an underflow.
        model.ApplySnapshotForTest(Session(7, 10), start + second * 24 / 10);
        Require(model.InfoFrameRate == "Receive 0.0 · Decode 0.0 FPS", "A counter going backwards gives 0.0");
        // A reconnect is a new session id: its counters are not compared with the old ones.
        model.ApplySnapshotForTest(Session(8, 500), start + second * 36 / 10);
        Require(model.InfoFrameRate == "Receive — · Decode — FPS" && model.InfoRenderFps == "—", "A new session resets the rates");

        model.ApplySnapshotForTest(Session(9, 0, host: true), start);
        model.ApplySnapshotForTest(Session(9, 120, host: true), start + second * 2);
        Require(model.InfoRole == "Encoding (Host)" && model.InfoFrameRate == "Encode 60.0 · Send 60.0 FPS" && model.InfoRenderFps == "—",
            "Host labels and rates");
        Require(model.InfoCodec == "H.264 · 4:2:0 · Software" && model.InfoTransport == "TCP", "Host video labels");
        render("info-host");

        // The session is cleared by reading the core again, which has none.
        model.RefreshForTest();
        Require(model.InfoStatus == "No active connection" && model.InfoDevice == "—" && !model.InfoLatencyVisible, "Info without a session");
    }
}
