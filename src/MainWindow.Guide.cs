/*
 * Scripts the getting-started guide end to end through the window's named controls and the view
 * model, throwing at the first unmet expectation. Test hooks replace the sharing request and the
 * firewall opener with counters, and each phase points the model at a fresh store under the given
 * directory. The phases cover the controller role, replay from Settings into the host role,
 * minimum-size layout and scrolling, deferral, a save that fails once, and a malformed preferences
 * file. Each completing command is followed by awaiting GuideSaveForTest, so persisted state is
 * checked only after the save finishes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelroVel;

internal static class OnboardingChecks
{
    // This class is the deterministic onboarding gauntlet: each row is observed
    // through the same primitive the user acts with, never through a test-only
    // setter that skips WPF binding or navigation. Minimum size is part of the
    // contract because localization/DPI failures are usually layout failures.
    internal static async Task RunAsync(ShellViewModel model, MainWindow window, string directory, Action<string> render)
    {
        // Any failed check ends the whole run, and the message names the broken expectation.
        void Require(bool value, string message)
        {
            if (!value) throw new InvalidOperationException(message);
        }

        // A new GUID folder per run means no completion flag from an earlier run can be read back
        // here.
        string profile = Path.Combine(directory, "guide-profile-" + Guid.NewGuid().ToString("N"));
        var store = new GettingStartedStore(profile);
        int hostChanges = 0, firewallOpens = 0;
        // Stands in for the real sharing request: it counts every call and echoes back a snapshot
        // with the requested state, as if core had confirmed it.
        model.HostSharingForTest = enabled => { hostChanges++; model.ApplySnapshotForTest(new Snapshot { HostEnabled = enabled }); };
        model.OpenFirewallSettings = () => firewallOpens++;
        await model.SetGuideStoreForTest(store);
        Require(model.GuidePage && model.GuideChooseRole, "First run opens role selection");
        Require(!model.GuideNext.CanExecute(null), "Undecided role cannot continue");
        // Command.Execute never consults CanExecute, so this call tests the model's own guard
        // rather than the button's disabled state.
        model.GuideNext.Execute(null);
        Require(model.GuideChooseRole, "Stale command cannot bypass role choice");
        render("guide-role-choice");
        // A separate store instance on the same profile reads what was actually persisted, not
        // in-memory state.
        Require(!await new GettingStartedStore(profile).LoadAsync(), "Closing an unfinished guide must not mark it completed");

        // Controller selection is drawn through its real accessible radio.
        ((RadioButton)window.FindName("GuideControllerChoice")).SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        Require(model.GuideControllerRole && hostChanges == 0, "Selecting controller does not change sharing");
        model.GuideNext.Execute(null);
        // Controller does not assume any Windows/Tailscale permission on the
        // other PC.
        Require(model.GuideControllerPreparation && !model.GuideFirewall.CanExecute(null), "Controller needs no local Host permission setup");
        // An empty snapshot simulates a status refresh, and ShowGettingStartedIfNeeded simulates
        // coming back to the guide.
        model.ApplySnapshotForTest(new Snapshot());
        model.ShowGettingStartedIfNeeded();
        Require(model.GuideControllerPreparation, "Status refresh or returning to the guide preserves role/step");
        render("guide-controller-preparation");
        model.GuideNext.Execute(null);
        Require(model.GuideControllerConnect, "Controller connection instructions");
        render("guide-controller-connect");
        model.GuideNext.Execute(null);
        await model.GuideSaveForTest;
        // A new store instance confirms that completion persisted, and hostChanges still at zero
        // shows the controller path never touched sharing.
        Require(model.DevicesPage && await new GettingStartedStore(profile).LoadAsync() && hostChanges == 0, "Controller completes without changing sharing and persists across instances");
        await model.SetGuideStoreForTest(new GettingStartedStore(profile));
        Require(!model.GuidePage && !model.ShowGettingStartedIfNeeded(), "Upgrade/restart does not repeat completed guide");

        // The replay button is exercised through its bound command, the same path a click takes.
        model.Navigate.Execute("settings");
        var replay = (Button)window.FindName("ReplayGuideButton");
        Require(replay.Command.CanExecute(null), "Settings replay available");
        replay.Command.Execute(null);
        Require(model.GuideChooseRole && !model.GuideHostRole && !model.GuideControllerRole && hostChanges == 0, "Settings replay resets only guide choices");
        ((RadioButton)window.FindName("GuideHostChoice")).SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        model.GuideNext.Execute(null);
        Require(model.GuideHostPreparation && hostChanges == 0, "Host preparation does not auto-enable sharing");
        model.GuideFirewall.Execute(null);
        Require(firewallOpens == 1, "Firewall button forwards intent only");
        render("guide-host-preparation");
        model.GuideNext.Execute(null);
        Require(model.GuideHostConnect && !model.GuideNext.CanExecute(null), "Host must explicitly turn sharing on before completing");
        // The same Execute-ignores-CanExecute check as before, this time guarding the host finish.
        model.GuideNext.Execute(null);
        Require(model.GuideHostConnect, "Disabled finish command cannot skip sharing");
        // Use the same toggle button a user clicks; direct property mutation
        // would pass while a broken binding/request path shipped.
        var guideToggle = (CheckBox)window.FindName("GuideHostSharingToggle");
        // Layout is updated before the toggle is set, so the check runs against the page as
        // currently shown.
        window.UpdateLayout();
        // SetCurrentValue leaves the IsChecked binding in place, so the change must travel through
        // the binding to reach the model.
        guideToggle.SetCurrentValue(ToggleButton.IsCheckedProperty, true);
        Require(model.HostEnabled && hostChanges == 1 && model.GuideNext.CanExecute(null), "Host toggle binding sends exactly one request");
        // Busy and Streaming together simulate an active session for the lock-out check below.
        model.ApplySnapshotForTest(new Snapshot { HostEnabled = true, Busy = true, Streaming = true });
        // Backing state remains the rollback boundary until core confirms.
        model.HostEnabled = false;
        Require(model.HostEnabled && hostChanges == 1 && !model.CanConfigure, "Active session blocks incoming-sharing changes");
        render("guide-host-session-active");
        // The session ends before the size checks, so the page shows its normal host state.
        model.ApplySnapshotForTest(new Snapshot { HostEnabled = true });
        // The current size is saved here and restored once the guide has moved forward again.
        var previousWidth = window.Width;
        var previousHeight = window.Height;
        window.Width = window.MinWidth;
        window.Height = window.MinHeight;
        render("guide-host-minimum");
        var content = (FrameworkElement)window.Content;
        foreach (string name in new[] { "GuideNextButton", "GuideLaterButton", "GuideBackButton" })
        {
            var button = (Button)window.FindName(name);
            // Maps each button's rendered rectangle into the window content's coordinates for the
            // containment test.
            var bounds = button
                .TransformToAncestor(content)
                .TransformBounds(new Rect(button.RenderSize));
            // The half-pixel allowance absorbs layout rounding. For example, with content 800
            // wide, a right edge at 800.3 still passes.
            Require(new Rect(0, 0, content.ActualWidth + .5, content.ActualHeight + .5).Contains(bounds),
                "Guide navigation must remain visible at minimum size: " + name);
        }
        var scroller = (ScrollViewer)window.FindName("PageScrollViewer");
        // After layout, the offset must be within 1.5 pixels of the scrollable height to count as
        // reaching the bottom.
        scroller.ScrollToBottom();
        window.UpdateLayout();
        Require(scroller.VerticalOffset >= scroller.ScrollableHeight - 1.5, "Last guide instructions reachable by scrolling");
        // Opening Settings is not a guide pass. Returning must preserve both
        // the persisted step and the learner's scroll position.
        model.ShowGettingStartedIfNeeded();
        window.UpdateLayout();
        Require(model.GuideHostConnect && scroller.VerticalOffset >= scroller.ScrollableHeight - 1.5,
            "Returning from Settings preserves guide scroll and progress");
        model.GuideBack.Execute(null);
        window.UpdateLayout();
        // Going back must land at the top of the previous step, within 1.5 pixels.
        Require(model.GuideHostPreparation && scroller.VerticalOffset < 1.5, "Back resets only the new step's scroll");
        // The first Next returns to host connect, where sharing is already on, so the second Next
        // can finish.
        model.GuideNext.Execute(null); window.Width = previousWidth; window.Height = previousHeight;
        model.GuideNext.Execute(null);
        await model.GuideSaveForTest;
        Require(model.DevicesPage && hostChanges == 1, "Host completion does not toggle sharing again");

        // A second fresh profile checks deferral on a store with no earlier completion.
        string deferred = Path.Combine(directory, "guide-deferred-" + Guid.NewGuid().ToString("N"));
        var deferredStore = new GettingStartedStore(deferred);
        await model.SetGuideStoreForTest(deferredStore);
        model.GuideLater.Execute(null);
        await model.GuideSaveForTest;
        Require(!model.GuidePage && model.HostEnabled && hostChanges == 1 && await deferredStore.LoadAsync(), "Set Up Later is remembered without changing existing sharing");

        // This store starts in failing mode, so the first Set Up Later must surface an error and
        // stay on the guide.
        var retry = new RetryStore();
        await model.SetGuideStoreForTest(retry);
        model.GuideLater.Execute(null);
        await model.GuideSaveForTest;
        Require(model.HasError && model.GuidePage && !retry.Completed, "Save failure does not falsely complete the guide");
        // With the failure cleared, dismissing the error and repeating the same command should
        // complete.
        retry.Fail = false;
        model.DismissError.Execute(null);
        model.GuideLater.Execute(null);
        await model.GuideSaveForTest;
        Require(!model.GuidePage && !model.HasError && retry.Completed, "User can retry a failed preference save");

        // Non-JSON text is written to getting-started-v1.json in a new directory, so the store
        // starts from a malformed preferences file.
        string corrupt = Path.Combine(directory, "guide-invalid-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(corrupt);
        File.WriteAllText(Path.Combine(corrupt, "getting-started-v1.json"), "invalid");
        await model.SetGuideStoreForTest(new GettingStartedStore(corrupt));
        Require(model.GuidePage && model.HasError, "Unreadable preferences leave setup available");
        model.DismissError.Execute(null);
        model.GuideLater.Execute(null);
        await model.GuideSaveForTest;
        // A new store instance reading true shows the malformed file was replaced by a valid
        // completion.
        Require(!model.GuidePage && await new GettingStartedStore(corrupt).LoadAsync(), "Completion replaces malformed guide preferences atomically");
        // Over the whole run, sharing changed once (the explicit toggle) and the firewall opened
        // once (the explicit button).
        Require(hostChanges == 1 && firewallOpens == 1, "Guide never changes sharing or firewall implicitly");
        // Clearing the hook and refreshing hands sharing back to the model's normal path after the
        // run.
        model.HostSharingForTest = null;
        model.RefreshForTest();
    }

    /// <summary>
    /// An in-memory store whose first completion fails, for exercising the error and retry path.
    /// </summary>
    private sealed class RetryStore : IGettingStartedStore
    {
        internal bool Completed;
        public Task<bool> LoadAsync() => Task.FromResult(Completed);
        public Task CompleteAsync()
        {
            // A faulted task is returned instead of a synchronous throw, so the failure appears
            // only when the caller awaits it.
            if (Fail) return Task.FromException(new IOException("Simulated guide preference failure."));
            Completed = true;
            return Task.CompletedTask;
        }
        internal bool Fail = true;
    }
}
