/*
 * Mirrors the state snapshots of a NativeClient into bindable properties and commands for the
 * shell, and runs a three-step getting-started guide. StartAsync opens the client and subscribes
 * to its update signals, which are posted to the dispatcher. Outside smoke mode it also starts a
 * 250 ms poll timer and loads the guide's completed flag. Each poll, once Ready, reads a Snapshot
 * and passes it through ApplySnapshot, which recomputes frame rates, rebuilds the filtered device
 * list and raises a blanket change notice. Update handlers and StopAsync share a one-slot
 * semaphore, and both await the pending settings and guide saves before the client prepares or
 * closes. Most failures go through Try and Report into the dismissable Error text.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace PelroVel;

internal sealed class ShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Undecided blocks advancing past step 0, because CanAdvanceGuide requires a chosen role.
    /// </summary>
    private enum GuideRole
    {
        Undecided,
        Controller,
        Host
    }

    private readonly NativeClient native = new();
    private readonly Dispatcher dispatcher;
    private readonly DispatcherTimer statusTimer;
    /// <summary>
    /// Tail of a chain of settings saves: each SaveAsync awaits the previous task, so saves run one
    /// after another in order.
    /// </summary>
    private Task pendingSave = Task.CompletedTask;
    /// <summary>
    /// Set only while an update is prepared; later recovery signals and StopAsync await it before
    /// touching the client again.
    /// </summary>
    private Task preparation = Task.CompletedTask;
    /// <summary>
    /// Lets only one OnUpdate handler or StopAsync run at a time, including across their awaits.
    /// </summary>
    private readonly SemaphoreSlim updateGate = new(1, 1);
    private Snapshot state = new();
    private bool ready;
    private bool stopping;
    private bool preparing;
    private string error = "";
    private string page = "devices";
    private string search = "";
    private DeviceRow? selected;
    /// <summary>
    /// Joined id/name/device id of the last filtered list, so the visible rows are rebuilt only
    /// when that content changes.
    /// </summary>
    private string deviceSignature = "";
    /// <summary>
    /// Snapshot and Stopwatch timestamp that started the current frame-rate window; null when there
    /// is no session.
    /// </summary>
    private Snapshot? rateBaseline;
    private long rateTimestamp;
    private double? inputFps;
    private double? outputFps;
    private double? renderFps;
    private GuideRole guideRole = GuideRole.Undecided;
    private int guideStep;
    private bool guideCompleted;
    private bool guideSaving;
    private Task guideSave = Task.CompletedTask;
    /// <summary>
    /// Smoke mode skips the poll timer and the guide store, and enables the test hooks.
    /// </summary>
    private bool smoke;
    private IGettingStartedStore? guideStore;
    /// <summary>
    /// Invoked through Try by GuideFirewall; whatever is assigned here is what runs.
    /// </summary>
    internal Action? OpenFirewallSettings { get; set; } = () => Process.Start(new ProcessStartInfo("control.exe")
    {
        Arguments = "/name Microsoft.WindowsFirewall",
        UseShellExecute = true
    });
    /// <summary>
    /// Consulted only in smoke mode, where it replaces the native command sent by the HostEnabled
    /// setter.
    /// </summary>
    internal Action<bool>? HostSharingForTest;

    internal event Action? Attention;
    internal event Action? QuitRequested;
    internal event Action? GuideStepChanged;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Callers pass no name, and a null name tells WPF that every property changed; it also makes
    /// command CanExecute states be queried again.
    /// </summary>
    private void Changed(string? name = null)
    {
        PropertyChanged?.Invoke(this, new(name));
        CommandManager.InvalidateRequerySuggested();
    }

    public Snapshot State => state;
    /// <summary>
    /// False until StartAsync succeeds, from the moment stopping begins, and while an update is
    /// being prepared.
    /// </summary>
    public bool Ready => ready && !stopping && !preparing;
    public bool CanSendText => Ready && state.CanSendText;
    /// <summary>
    /// The shell is disabled while a pairing prompt is open, during stop or update preparation, and
    /// while the guide result is saved.
    /// </summary>
    public bool ShellEnabled => !HasPairing && !stopping && !preparing && !guideSaving;
    public bool CanConfigure => Ready && !state.Busy;
    public bool HasPairing => state.Pairing is not null;
    public bool IsEmpty => Devices.Count == 0;
    public bool HasError => error.Length > 0;
    public string Error => error;
    /// <summary>
    /// Guide and info pages are checked before the switch, and any other unknown page string falls
    /// through to "Nearby devices".
    /// </summary>
    public string PageTitle => GuidePage ? "Getting Started" :
        InfoPage ? "Info" :
        page switch { "settings" => "Settings", "about" => "About PelroVel", _ => "Nearby devices" };
    public string PageSubtitle => GuidePage ? "Set up this PC as a controller or a Host." :
        InfoPage ? InfoStatus :
        page switch
        {
            "devices" => "Discover computers on your local network and connect to your workspace.",
            "settings" => "Manage incoming connections, audio, and diagnostics.",
            _ => "Version information, software updates, and quick tips."
        };
    public bool DevicesPage => page == "devices";
    public bool ShowPageHeader => !DevicesPage;
    public bool SettingsPage => page == "settings";
    public bool AboutPage => page == "about";
    public bool InfoPage => page == "info";
    /// <summary>
    /// Every Info* value falls back to "—" (or "No active connection") unless streaming with a
    /// nonzero session id.
    /// </summary>
    private bool HasSessionInfo => state.Streaming && state.SessionId != 0;
    public string InfoStatus => HasSessionInfo ? state.Status : "No active connection";
    public string InfoDevice => HasSessionInfo && !string.IsNullOrWhiteSpace(state.RemoteDeviceName)
        ? state.RemoteDeviceName : "—";
    public string InfoRole => HasSessionInfo
        ? (state.BeingRemotelyControlled ? "Encoding (Host)" : "Decoding (Viewer)") : "—";
    public string InfoResolution => !HasSessionInfo || state.VideoWidth == 0 || state.VideoHeight == 0
        ? "—" : $"{state.VideoWidth} × {state.VideoHeight}";
    public string InfoCodec
    {
        get
        {
            if (!HasSessionInfo)
                return "—";
            // Any codec value other than "h265", including an empty one, is shown as H.264.
            var codec = state.VideoCodec == "h265" ? "HEVC (H.265)" : "H.264";
            var chroma = state.VideoChroma switch
            {
                "444" => " · 4:4:4",
                "422" => " · 4:2:2",
                "420" => " · 4:2:0",
                _ => ""
            };
            // A null hardware flag drops this segment; for example h265, "444" and true give "HEVC
            // (H.265) · 4:4:4 · Hardware".
            var hardware = state.VideoHardware is { } value
                ? " · " + (value ? "Hardware" : "Software")
                : "";
            return codec + chroma + hardware;
        }
    }
    /// <summary>
    /// Transport version 2 is shown as RTP; every other value, including 0, is shown as TCP.
    /// </summary>
    public string InfoTransport => HasSessionInfo
        ? (state.MediaTransportVersion == 2 ? "RTP (WebRTC / SRTP)" : "TCP") : "—";
    /// <summary>
    /// Labels follow UpdateInfoRates: the host side measures encoded and sent images, the viewer
    /// side received and decoded ones.
    /// </summary>
    public string InfoFrameRate => HasSessionInfo
        ? (state.BeingRemotelyControlled
            ? $"Encode {FormatRate(inputFps)} · Send {FormatRate(outputFps)} FPS"
            : $"Receive {FormatRate(inputFps)} · Decode {FormatRate(outputFps)} FPS")
        : "—";
    /// <summary>
    /// The render rate is only shown on the viewer side.
    /// </summary>
    public string InfoRenderFps => !HasSessionInfo || state.BeingRemotelyControlled
        ? "—" : FormatRate(renderFps);
    public bool InfoLatencyVisible => HasSessionInfo;
    /// <summary>
    /// Shown only for a finite, non-negative round trip; 12.06 becomes "12.1 ms" with invariant
    /// formatting.
    /// </summary>
    public string InfoLatency => InfoLatencyVisible && state.MeasuredControlRttMs is { } latency
        && double.IsFinite(latency) && latency >= 0
        ? latency.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) + " ms" : "—";
    private static string FormatRate(double? value) =>
        value?.ToString("F1", System.Globalization.CultureInfo.InvariantCulture) ?? "—";
    /// <summary>
    /// Checked in order, so preparing an update wins over starting, and streaming wins over busy.
    /// </summary>
    public string ConnectionLabel => preparing ? "Preparing update"
        : !ready ? "Starting" : state.Streaming ? "Connected" : state.Busy ? "Connecting" : "Ready";
    public string HostSharingTitle => "Allow other devices to connect to this PC";
    public string HostLabel => state.HostEnabled
        ? "Sharing is on. This PC can be discovered on your local network."
        : "Sharing is off. Other devices cannot discover or connect to this PC.";
    public string AudioLabel => state.AudioActive ? "Streaming audio"
        : state.IncludeAudio ? "Include on next connection" : "Audio is off";
    public string DeviceCount => $"{Devices.Count} available {(Devices.Count == 1 ? "device" : "devices")}";
    public string SelectionLabel => selected?.Name ?? "Select a computer to connect";
    public string PairingTitle => state.Pairing?.IdentityChanged == true
        ? "Device key changed" : "Verify pairing codes";
    public ObservableCollection<DeviceRow> Devices { get; } = [];
    /// <summary>
    /// Assigns the field without checking that the row is in Devices; RefreshDevices may later
    /// replace it.
    /// </summary>
    public DeviceRow? Selected { get => selected; set { selected = value; Changed(); } }
    public string Search
    {
        get => search; set
        {
            // Each change refilters, but the rows are rebuilt only if the filtered content differs
            // from the last signature.
            search = value; RefreshDevices(); Changed();
        }
    }
    public bool HostEnabled
    {
        get => state.HostEnabled;
        set
        {
            // Ignored while not Ready or while a session is busy; the native state is left
            // untouched.
            if (!CanConfigure) return;
            // In smoke mode the test hook replaces the native command, and no poll follows.
            if (smoke && HostSharingForTest is not null)
            {
                HostSharingForTest(value);
                return;
            }
            // Polls immediately so the bound value reflects the native state without waiting for
            // the timer.
            Try(() => native.Command(1, "", value)); Poll();
        }
    }
    public bool IncludeAudio
    {
        get => state.IncludeAudio;
        set
        {
            if (!CanConfigure) return;
            Try(() => native.Command(5, "", value));
            // Unlike the host and update toggles, this one also queues a settings save after the
            // earlier ones.
            pendingSave = SaveAsync(pendingSave);
            Poll();
        }
    }
    public bool AutomaticUpdates
    {
        get => state.AutomaticUpdates;
        set
        {
            // Only needs Ready, so it can be changed during a busy session.
            if (!Ready) return;
            Try(() => native.Command(7, "", value));
            Poll();
        }
    }
    public ICommand Navigate { get; }
    public ICommand Control { get; }
    public ICommand Disconnect { get; }
    public ICommand AcceptPair { get; }
    public ICommand RejectPair { get; }
    public ICommand CheckUpdates { get; }
    public ICommand OpenLogs { get; }
    public ICommand CopyId { get; }
    public ICommand DismissError { get; }
    public ICommand Quit { get; }

    public bool GuidePage => page == "getting-started";
    /// <summary>
    /// Step 0 is the role choice; steps 1 and 2 each have one view per role.
    /// </summary>
    public bool GuideChooseRole => GuidePage && guideStep == 0;
    public bool GuideControllerPreparation => GuidePage && guideStep == 1 && guideRole == GuideRole.Controller;
    public bool GuideHostPreparation => GuidePage && guideStep == 1 && guideRole == GuideRole.Host;
    public bool GuideControllerConnect => GuidePage && guideStep == 2 && guideRole == GuideRole.Controller;
    public bool GuideHostConnect => GuidePage && guideStep == 2 && guideRole == GuideRole.Host;
    public bool GuideControllerRole
    {
        get => guideRole == GuideRole.Controller;
        set
        {
            // Setting false is ignored, so the two role properties act as a radio pair that can
            // change only on step 0 while guide actions are allowed.
            if (value && GuideChooseRole && GuideActions)
            {
                guideRole = GuideRole.Controller;
                Changed();
            }
        }
    }
    public bool GuideHostRole
    {
        get => guideRole == GuideRole.Host;
        set
        {
            if (value && GuideChooseRole && GuideActions)
            {
                guideRole = GuideRole.Host;
                Changed();
            }
        }
    }
    /// <summary>
    /// guideStep runs from 0 to 2 and is shown from 1 to 3.
    /// </summary>
    public string GuideProgress => $"GETTING STARTED  ·  {guideStep + 1} OF 3";
    /// <summary>
    /// Any role other than Host, including Undecided, gets the controller wording on steps 1 and 2.
    /// </summary>
    public string GuideTitle => guideStep == 0 ? "How will you use this PC?"
        : guideStep == 1 ? (GuideHostRole ? "Prepare this PC for sharing" : "This PC is your controller")
        : (GuideHostRole ? "Allow incoming connections" : "Find a device to control");
    public string GuideNextLabel => guideStep == 2 ? "Get Started" : "Continue";
    public string GuideSharingStatus => state.Busy
        ? "A session is active. Incoming connection settings cannot be changed until it ends."
        : HostLabel;
    /// <summary>
    /// Guide buttons need a ready client, no open pairing prompt and no guide save in flight.
    /// </summary>
    private bool GuideActions => Ready && !HasPairing && !guideSaving;
    public ICommand OpenGuide { get; }
    public ICommand GuideNext { get; }
    public ICommand GuideBack { get; }
    public ICommand GuideLater { get; }
    public ICommand GuideFirewall { get; }

    internal ShellViewModel(Dispatcher dispatcher)
    {
        this.dispatcher = dispatcher;
        // A non-string parameter navigates to the devices page; other strings are stored without
        // checking.
        Navigate = new Command(p => { page = p as string ?? "devices"; Changed(); });
        Control = new Command(_ => Connect(true), () => CanConfigure && selected is not null);
        Disconnect = new Command(_ => Try(() => native.Command(3, "", false)), () => Ready && state.Busy);
        AcceptPair = new Command(_ => Pair(true), () => Ready && HasPairing);
        RejectPair = new Command(_ => Pair(false), () => Ready && HasPairing);
        CheckUpdates = new Command(_ => Try(() => native.Command(6, "", false)), () => Ready && state.UpdateAvailable);
        // Creates the log directory on the thread pool first so the shell has a folder to open;
        // any failure is reported.
        OpenLogs = new Command(async _ =>
        {
            try
            {
                var path = state.LogDirectory;
                await Task.Run(() => Directory.CreateDirectory(path));
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception e) { Report(e); }
        }, () => Ready);
        CopyId = new Command(_ => Try(() => Clipboard.SetText(state.DeviceId)), () => Ready);
        DismissError = new Command(_ => { error = ""; Changed(); });
        Quit = new Command(_ => QuitRequested?.Invoke());
        // Execute checks GuideActions again because CanExecute may be stale when the command
        // fires.
        OpenGuide = new Command(_ => { if (GuideActions) ShowGettingStarted(); }, () => GuideActions);
        // Steps 0 and 1 advance; on step 2 the same button finishes and saves the guide.
        GuideNext = new Command(_ =>
        {
            if (!CanAdvanceGuide) return;
            if (guideStep < 2)
            {
                guideStep++;
                Changed();
                GuideStepChanged?.Invoke();
                return;
            }
            BeginGuideFinish(false);
        }, () => CanAdvanceGuide);
        GuideBack = new Command(_ =>
        {
            if (!GuidePage || !GuideActions || guideStep == 0) return;
            guideStep--;
            Changed();
            GuideStepChanged?.Invoke();
        }, () => GuidePage && GuideActions && guideStep > 0);
        // Skipping is allowed at any step and saves completion just like finishing, but is logged
        // as deferred.
        GuideLater = new Command(_ => { if (GuidePage && GuideActions) BeginGuideFinish(true); },
            () => GuidePage && GuideActions);
        GuideFirewall = new Command(_ => { if (GuideHostPreparation && GuideActions) Try(OpenFirewallSettings!); },
            () => GuideHostPreparation && GuideActions);
        // This constructor starts the timer at once, so it is stopped here and only started by
        // StartAsync or after update preparation.
        statusTimer = new(TimeSpan.FromMilliseconds(250), DispatcherPriority.Background, (_, _) => Poll(), dispatcher);
        statusTimer.Stop();
    }

    /// <summary>
    /// Poll runs before the store is created so that state.LogDirectory is filled; the guide flag
    /// is stored in that directory's parent. In smoke mode no store exists until
    /// SetGuideStoreForTest.
    /// </summary>
    internal async Task StartAsync(bool smoke)
    {
        this.smoke = smoke;
        try
        {
            await native.OpenAsync(smoke);
            // Posts each update kind to the dispatcher thread, where OnUpdate runs.
            native.StartUpdates(kind => dispatcher.BeginInvoke(() => OnUpdate(kind)));
            ready = true;
            Poll();
            if (!smoke)
            {
                statusTimer.Start();
                guideStore = new GettingStartedStore(Path.GetDirectoryName(state.LogDirectory)
                    ?? throw new IOException("Missing application settings directory."));
                await LoadGettingStartedAsync();
            }
        }
        catch (Exception e) { Report(e); }
    }

    /// <summary>
    /// The host path cannot leave step 2 until sharing is on; for example Host on step 2 with
    /// HostEnabled false keeps Next disabled.
    /// </summary>
    private bool CanAdvanceGuide => GuidePage && GuideActions && guideRole != GuideRole.Undecided
        && (guideStep != 2 || guideRole != GuideRole.Host || state.HostEnabled);

    /// <summary>
    /// Returns true whenever the guide is still pending, even if it is already shown; an open guide
    /// is not reset.
    /// </summary>
    internal bool ShowGettingStartedIfNeeded()
    {
        if (guideCompleted || stopping || preparing) return false;
        if (!GuidePage) ShowGettingStarted();
        return true;
    }

    /// <summary>
    /// Always restarts at step 0 with no role chosen.
    /// </summary>
    private void ShowGettingStarted()
    {
        guideStep = 0;
        guideRole = GuideRole.Undecided;
        page = "getting-started";
        Try(() => native.LogGettingStarted("opened"));
        Changed();
        GuideStepChanged?.Invoke();
    }

    /// <summary>
    /// A load failure counts as not completed, so the guide is shown instead of silently skipped.
    /// </summary>
    private async Task LoadGettingStartedAsync()
    {
        try
        {
            guideCompleted = await guideStore!.LoadAsync();
        }
        catch (Exception e)
        {
            guideCompleted = false;
            Try(() => native.LogGettingStarted("load-failed"));
            Report(e);
        }
        ShowGettingStartedIfNeeded();
    }

    /// <summary>
    /// guideSaving blocks the shell and guide actions until the save ends; the task is kept so
    /// PrepareAsync and StopAsync can await it.
    /// </summary>
    private void BeginGuideFinish(bool skipped)
    {
        guideSaving = true;
        Changed();
        guideSave = FinishGuideAsync(skipped);
    }

    /// <summary>
    /// On failure guideCompleted stays false and the page stays on the guide, so the user can
    /// finish again.
    /// </summary>
    private async Task FinishGuideAsync(bool skipped)
    {
        try
        {
            await (guideStore ?? throw new InvalidOperationException(
                "Getting Started preferences are unavailable.")).CompleteAsync();
            guideCompleted = true;
            page = "devices";
            Try(() => native.LogGettingStarted(skipped ? "deferred" : "completed"));
        }
        catch (Exception e)
        {
            Try(() => native.LogGettingStarted("save-failed"));
            Report(e);
        }
        finally
        {
            guideSaving = false;
            Changed();
        }
    }

    private void Try(Action action) { try { action(); } catch (Exception e) { Report(e); } }
    /// <summary>
    /// Only the latest message is kept; an earlier one is overwritten.
    /// </summary>
    private void Report(Exception e) { error = e.Message; Changed(); }
    /// <summary>
    /// Every link catches its own exceptions, so a failed save does not stop the saves queued after
    /// it.
    /// </summary>
    private async Task SaveAsync(Task previous)
    {
        try { await previous; await native.SaveAsync(); }
        catch (Exception e) { Report(e); }
    }
    private void Connect(bool control)
    {
        if (selected is not { } device)
            return;
        Try(() => native.Command(2, device.Id, control));
        Poll();
    }
    /// <summary>
    /// Answers the request id held in the current snapshot; it polls even when there is no request.
    /// </summary>
    private void Pair(bool accepted)
    {
        var request = state.Pairing?.RequestId;
        if (request is not null)
            Try(() => native.Command(4, request, accepted));
        Poll();
    }
    /// <summary>
    /// An empty search matches every device, because Contains("") is true.
    /// </summary>
    private void RefreshDevices()
    {
        var matches = state.Devices.Where(d =>
            d.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
            d.DeviceId.Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray();
        // For example two rows give "a/Studio iMac/1|b/Office/2"; order matters, so a reorder also
        // triggers a rebuild.
        var signature = string.Join("|", matches.Select(d => d.Id + "/" + d.Name + "/" + d.DeviceId));
        if (signature == deviceSignature)
            return;
        deviceSignature = signature;
        var selectedId = selected?.Id;
        Devices.Clear();
        foreach (var row in matches)
            Devices.Add(row);
        // Selection is restored by Id from the new rows and becomes null if the filter hid it; the
        // field is set directly because Changed follows.
        selected = Devices.FirstOrDefault(d => d.Id == selectedId);
        Changed();
    }
    private void Poll()
    {
        if (!Ready) return;
        Try(() => ApplySnapshot(native.Read()));
    }

    /// <summary>
    /// Turns cumulative image counters into frames per second over windows of at least one second.
    /// A new session or a role flip starts a fresh window with no rates, and a counter that falls
    /// gives 0. For example 600 then 660 encoded images over 2.0 s gives 30.0.
    /// </summary>
    private void UpdateInfoRates(Snapshot next, long timestamp)
    {
        static double Rate(ulong current, ulong previous, double elapsed) =>
            current < previous ? 0 : (current - previous) / elapsed;
        if (!next.Streaming || next.SessionId == 0)
        {
            rateBaseline = null;
            inputFps = outputFps = renderFps = null;
            return;
        }
        if (rateBaseline is null || next.SessionId != rateBaseline.SessionId ||
            next.BeingRemotelyControlled != rateBaseline.BeingRemotelyControlled)
        {
            rateBaseline = next;
            rateTimestamp = timestamp;
            inputFps = outputFps = renderFps = null;
            return;
        }
        var elapsed = Stopwatch.GetElapsedTime(rateTimestamp, timestamp).TotalSeconds;
        // Within the first second the baseline is kept, so the window grows until it is long
        // enough.
        if (elapsed < 1.0)
            return;
        inputFps = Rate(next.BeingRemotelyControlled ? next.EncodedImages : next.ReceivedImages,
            next.BeingRemotelyControlled ? rateBaseline.EncodedImages : rateBaseline.ReceivedImages, elapsed);
        outputFps = Rate(next.BeingRemotelyControlled ? next.SentImages : next.DecodedImages,
            next.BeingRemotelyControlled ? rateBaseline.SentImages : rateBaseline.DecodedImages, elapsed);
        renderFps = Rate(next.RenderedImages, rateBaseline.RenderedImages, elapsed);
        rateBaseline = next;
        rateTimestamp = timestamp;
    }

    /// <summary>
    /// The optional timestamp lets tests drive the rate window without real time passing.
    /// </summary>
    private void ApplySnapshot(Snapshot next, long? timestamp = null)
    {
        UpdateInfoRates(next, timestamp ?? Stopwatch.GetTimestamp());
        // Read before state is replaced, so Attention fires only for a pairing request id not seen
        // before.
        var oldRequest = state.Pairing?.RequestId;
        state = next;
        RefreshDevices();
        Changed();
        if (state.Pairing is not null && state.Pairing.RequestId != oldRequest)
            Attention?.Invoke();
    }

    internal void Emergency()
    {
        if (!Ready)
            return;
        Try(() => native.Command(8, "", false));
        Poll();
    }

    /// <summary>
    /// Sends the same command as Disconnect but without the busy check or a poll.
    /// </summary>
    internal void SessionLocked()
    {
        if (Ready)
            Try(() => native.Command(3, "", false));
    }

    internal void OpenTextEntry()
    {
        if (CanSendText)
            Try(() => native.Command(10, "", false));
    }

    /// <summary>
    /// Edits the current snapshot in place without reading the client; the next poll replaces it.
    /// </summary>
    internal void LoadPreviewForTest()
    {
        state.Devices = [new DeviceRow
        {
            Id = "fixture-mac",
            Name = "Studio iMac",
            DeviceId = "00000000-0000-0000-0000-000000000001"
        }, new DeviceRow
        {
            Id = "fixture-win",
            Name = "Office Windows",
            DeviceId = "00000000-0000-0000-0000-000000000002"
        }];
        RefreshDevices();
        Changed();
    }

    internal void LoadPairingForTest()
    {
        state.Pairing = new()
        {
            RequestId = "fixture",
            PeerName = "Studio iMac",
            Code = "428 691"
        };
        Changed();
    }

    internal void ApplySnapshotForTest(Snapshot next, long? timestamp = null) => ApplySnapshot(next, timestamp);

    /// <summary>
    /// Resets to the devices page first so that loading can show the guide when it is not
    /// completed.
    /// </summary>
    internal async Task SetGuideStoreForTest(IGettingStartedStore store)
    {
        if (!smoke)
            throw new InvalidOperationException("Guide test store is smoke-only.");
        guideStore = store;
        page = "devices";
        await LoadGettingStartedAsync();
        Changed();
    }

    internal Task GuideSaveForTest => guideSave;

    internal void RefreshForTest() => Poll();

    /// <summary>
    /// Kind 2 raises QuitRequested, kind 3 recovers the client, and kind 1 with a pending update
    /// starts preparation. Handlers queue on updateGate, and a handler that starts after stopping
    /// is set returns at once.
    /// </summary>
    private async void OnUpdate(int kind)
    {
        await updateGate.WaitAsync();
        try
        {
            if (stopping) return;
            if (kind == 2) { QuitRequested?.Invoke(); return; }
            if (kind == 3)
            {
                if (preparing)
                {
                    // Preparation stays set after a successful prepare, so this recovery clears it
                    // and restarts polling; the stop check runs again after the await.
                    await preparation;
                    if (stopping) return;
                    await native.RecoverAsync();
                    preparing = false;
                    statusTimer.Start();
                    Poll();
                }
                else await native.RecoverAsync();
                return;
            }
            if (kind != 1 || !native.UpdatePending) return;
            // During a busy session the user must agree to disconnect; refusing declines the
            // update.
            if (state.Busy && !EnglishDialog.Confirm(
                    "The active remote session must end before installing this update.\nDisconnect and continue?",
                    "PelroVel update"))
            {
                native.DeclineUpdate();
                return;
            }
            // Checked again because stopping or the pending update may change while the modal
            // dialog is open.
            if (stopping || !native.UpdatePending) return;
            preparing = true;
            // Polling stops while the update is prepared; it restarts on a recovery signal or a
            // failure.
            statusTimer.Stop();
            await native.CloseViewerAsync();
            Changed();
            preparation = PrepareAsync();
            await preparation;
        }
        catch (Exception e)
        {
            Report(e);
            // Any failure declines the pending update, so it is not left half-prepared, and ends
            // preparation so the shell and polling come back.
            native.DeclineUpdate();
            if (preparing && !stopping)
            {
                preparing = false;
                statusTimer.Start();
                Poll();
            }
        }
        finally { updateGate.Release(); }
    }

    /// <summary>
    /// Pending settings and guide saves finish before the client prepares, so neither is cut off by
    /// the update.
    /// </summary>
    private async Task PrepareAsync()
    {
        await pendingSave;
        await guideSave;
        await native.PrepareAsync();
    }

    /// <summary>
    /// Repeated calls return at once. Setting stopping and cancelling updates before taking the
    /// gate makes queued handlers exit early; the outstanding tasks are awaited before the client
    /// closes.
    /// </summary>
    internal async Task StopAsync()
    {
        if (stopping) return;
        stopping = true; statusTimer.Stop();
        native.CancelUpdates();
        Changed();
        await updateGate.WaitAsync();
        try
        {
            await preparation;
            await pendingSave;
            await guideSave;
            await native.CloseAsync();
            ready = false;
        }
        finally { updateGate.Release(); }
    }
}
