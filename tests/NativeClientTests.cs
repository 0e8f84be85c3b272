/*
 * Drives NativeClient against a native core that takes its profile and update feed folders from
 * environment variables set in the constructor. Each test opens the core, sends numbered commands
 * and checks the snapshots read back, the exceptions carrying the core's error text, and the
 * signals reaching the registered callback. Dispose closes the core after each test, so the next
 * test opens it afresh.
 */
using System.Runtime.InteropServices;
using PelroVel;
using Xunit;

/// <summary>
/// NativeClient against the core stand-in in stubs/. The core is one per process, so these tests
/// share a class and never run side by side.
/// </summary>
public sealed class NativeClientTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts with an empty profile
    /// and an empty feed folder.
    /// </summary>
    private readonly string profile = Path.Combine(Path.GetTempPath(), "pelrovel-profile-" + Guid.NewGuid().ToString("N"));
    private readonly string feed = Path.Combine(Path.GetTempPath(), "pelrovel-feed-" + Guid.NewGuid().ToString("N"));
    private readonly NativeClient native = new();

    // The core reads its settings with getenv, which Environment.SetEnvironmentVariable does not
    // reach on Linux.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironment(string name, string value, int overwrite);

    public NativeClientTests()
    {
        Directory.CreateDirectory(profile);
        Directory.CreateDirectory(feed);
        // Overwrite is 1, so each test's folders replace those set by the previous test before the
        // core is opened.
        SetNativeEnvironment("PELROVEL_PROFILE", profile, 1);
        SetNativeEnvironment("PELROVEL_UPDATE_FEED", feed, 1);
    }

    public void Dispose() => native.CloseAsync().Wait();

    [Fact]
    public async Task DiscoveryPairingAndSessionsFollowThePeersFile()
    {
        // Each peers.txt line is id|name|device id; the quoted name checks that a quote survives
        // the trip through the JSON snapshot.
        File.WriteAllText(Path.Combine(profile, "peers.txt"), "studio|Studio iMac|mac-1\noffice|Office \"PC\"|win-1\n");
        await native.OpenAsync(false);
        var idle = native.Read();
        Assert.Equal([("studio", "Studio iMac", "mac-1"), ("office", "Office \"PC\"", "win-1")],
            idle.Devices.Select(d => (d.Id, d.Name, d.DeviceId)));
        Assert.Equal(Path.Combine(profile, "Logs"), idle.LogDirectory);
        Assert.Null(idle.Pairing);

        native.Command(2, "studio", true);
        var pairing = native.Read();
        Assert.True(pairing.Busy && !pairing.Streaming && pairing.Pairing is { PeerName: "Studio iMac", IdentityChanged: false });
        Assert.Matches(@"^\d{3} \d{3}$", pairing.Pairing.Code);

        // The request id read from the snapshot answers that pairing; with the flag true a
        // streaming session follows, while false at the end leaves neither a session nor a
        // request.
        native.Command(4, pairing.Pairing.RequestId, true);
        var session = native.Read();
        Assert.True(session.Streaming && session.Busy && session.CanSendText && session.SessionId != 0);
        Assert.Equal("Studio iMac", session.RemoteDeviceName);
        Assert.Null(session.VideoHardware);
        Assert.Null(session.MeasuredControlRttMs);
        native.Command(10, "", false);
        Assert.Contains("send-text Studio iMac", File.ReadAllText(Path.Combine(profile, "Logs", "PelroVel.log")));

        // A paired device connects again without a prompt; viewing only allows no Send Text.
        native.Command(3, "", false);
        native.Command(2, "studio", false);
        var viewing = native.Read();
        Assert.True(viewing.Streaming && !viewing.CanSendText && viewing.SessionId > session.SessionId);

        native.Command(3, "", false);
        // Only the device id of a known peer changes, and the next connection prompts again with
        // IdentityChanged set.
        File.WriteAllText(Path.Combine(profile, "peers.txt"), "studio|Studio iMac|mac-2\n");
        native.Command(2, "studio", true);
        var changed = native.Read();
        Assert.True(changed.Pairing is { IdentityChanged: true } && changed.Devices.Length == 1);
        native.Command(4, changed.Pairing.RequestId, false);
        // The property pattern fails if either Busy or the pending request remains after the
        // decline.
        Assert.False(native.Read() is { Busy: true } or { Pairing: not null });
    }

    [Fact]
    public async Task RefusedCallsThrowWithTheCoreText()
    {
        await native.OpenAsync(false);
        // Each refusal carries pv_error's text: the unknown id, the fixed Send Text message when
        // no session exists, and the unknown request id.
        Assert.Contains("\"nobody\"", Assert.Throws<InvalidOperationException>(() => native.Command(2, "nobody", true)).Message);
        Assert.Equal("Send Text needs an active control session.",
            Assert.Throws<InvalidOperationException>(() => native.Command(10, "", false)).Message);
        Assert.Contains("pair-1", Assert.Throws<InvalidOperationException>(() => native.Command(4, "pair-1", true)).Message);
    }

    [Fact]
    public async Task SettingsPersistAndSmokeRunsUseAFreshProfile()
    {
        await native.OpenAsync(false);
        var first = native.Read();
        native.Command(1, "", true);
        native.Command(5, "", true);
        // The settings are saved before closing, and the reopened core reads them back together
        // with the same device id.
        await native.SaveAsync();
        await native.CloseAsync();

        await native.OpenAsync(false);
        var again = native.Read();
        Assert.True(again.HostEnabled && again.IncludeAudio && again.UpdateAvailable);
        Assert.Equal(first.DeviceId, again.DeviceId);
        native.Command(8, "", false);
        Assert.False(native.Read().HostEnabled);
        await native.CloseAsync();

        // Opened with smoke set, the core ignores the saved profile: defaults, a new device id,
        // and logs outside the profile folder.
        await native.OpenAsync(true);
        var smoke = native.Read();
        Assert.False(smoke.HostEnabled || smoke.IncludeAudio || smoke.UpdateAvailable);
        Assert.NotEqual(first.DeviceId, smoke.DeviceId);
        Assert.False(smoke.LogDirectory.StartsWith(profile));
    }

    [Fact]
    public async Task UpdateSignalsReachTheCallback()
    {
        // The callback appends each signal kind in arrival order, and the list is compared whole,
        // so an extra or reordered signal fails.
        var signals = new List<int>();
        await native.OpenAsync(false);
        native.StartUpdates(signals.Add);
        // A feed version of 1.0.0 leaves no update pending and sends no signal.
        File.WriteAllText(Path.Combine(feed, "version.txt"), "1.0.0\n");
        native.Command(6, "", false);
        Assert.True(signals.Count == 0 && !native.UpdatePending);

        // Without a package the update can't be staged, so the shell is told to recover.
        File.WriteAllText(Path.Combine(feed, "version.txt"), "1.10.0\n");
        native.Command(6, "", false);
        Assert.True(native.UpdatePending);
        await native.PrepareAsync();
        Assert.Equal([1, 3], signals);
        await native.RecoverAsync();
        Assert.False(native.UpdatePending);

        File.WriteAllText(Path.Combine(feed, "package.bin"), "package");
        native.Command(6, "", false);
        await native.PrepareAsync();
        Assert.Equal([1, 3, 1, 2], signals);
        Assert.Equal("package", File.ReadAllText(Path.Combine(profile, "Updates", "PelroVel-1.10.0.bin")));

        // After CancelUpdates the count stays at four, so no signal reaches the list even though
        // another check and a decline follow.
        native.CancelUpdates();
        native.Command(6, "", false);
        native.DeclineUpdate();
        Assert.True(signals.Count == 4 && !native.UpdatePending);
    }
}
