/*
 * Hosts the WPF app. It forces en-US culture, allows one instance per session through a named
 * mutex, wires the shell view model to the main window, and keeps a Windows Forms tray icon whose
 * artwork follows taskbar theme, icon size and whether this computer is being remotely controlled.
 * With "--smoke" it instead runs hidden self-checks that save rendered pages as PNGs and write
 * PASS or the exception text to result.txt, then exits with code 0 or 1. Normal shutdown goes
 * through QuitAsync, which waits for startup, stops the model and removes the tray before closing.
 * It also holds a small English modal dialog helper and a store that saves the Getting Started
 * completion flag as versioned JSON.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using DrawingIcon = System.Drawing.Icon;
using DrawingBitmap = System.Drawing.Bitmap;
using Forms = System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
namespace PelroVel;
public partial class App { internal Task QuitAsync() => quitting ? Task.CompletedTask : QuitCoreAsync(); async Task QuitCoreAsync() { quitting=true; try { await startup; if(model!=null)await model.StopAsync(); } catch(Exception e){EnglishDialog.ShowError(e.Message,"PelroVel shutdown failed");} finally{tray?.Dispose();SystemEvents.SessionSwitch -= SessionSwitch; if(shell!=null){shell.AllowClose=true;shell.Close();}Shutdown();} }
/// <summary>
/// quitting blocks a second shutdown and stops later tray updates; bindingErrors is only created in
/// smoke mode.
/// </summary>
Mutex single; Forms.NotifyIcon tray; TrayIcons trayIcons; bool darkTaskbar; MainWindow shell; ShellViewModel model; bool quitting; StringWriter bindingErrors;
/// <summary>
/// Starts as a completed task so QuitCoreAsync can await it even if quitting begins before
/// OnStartup assigns model.StartAsync.
/// </summary>
Task startup = Task.CompletedTask;
protected override void OnStartup(StartupEventArgs e)
{
    var culture=CultureInfo.GetCultureInfo("en-US");
    // Setting the default thread cultures as well as the current ones makes both the UI thread and
    // threads created later format as en-US.
    CultureInfo.DefaultThreadCurrentCulture=culture;CultureInfo.DefaultThreadCurrentUICulture=culture;CultureInfo.CurrentCulture=culture;CultureInfo.CurrentUICulture=culture;
    base.OnStartup(e);
    bool smoke=Array.IndexOf(e.Args,"--smoke")>=0;
    if(smoke)
    {
        // Binding failures at Error level are collected into this writer, and the smoke run fails
        // at the end if anything was written.
        bindingErrors=new StringWriter();
        PresentationTraceSources.DataBindingSource.Listeners.Add(new TextWriterTraceListener(bindingErrors));
        PresentationTraceSources.DataBindingSource.Switch.Level=SourceLevels.Error;
    }
    // The smoke name includes the process id, so smoke runs never block each other or a normal
    // instance. When the mutex already exists, this process shuts down before building any UI.
    single=new Mutex(false,smoke?$"Local\\PelroVelRemoteWpf.Smoke.{Environment.ProcessId}":"Local\\PelroVelRemoteWin.DevelopmentPreview",out bool created);
    if(!created){Shutdown();return;}
    model=new ShellViewModel(Dispatcher);
    shell=new MainWindow(model);
    MainWindow=shell;
    model.Attention+=()=>shell.Reveal(true);
    model.QuitRequested+=()=>_=QuitAsync();
    // Session end calls Emergency synchronously rather than the async quit path.
    SessionEnding+=(_,_)=>model.Emergency();
    trayIcons=new TrayIcons(Forms.SystemInformation.SmallIconSize.Width);
    darkTaskbar=TrayIcons.IsDarkTaskbar();
    // Every property change re-selects the icon. UpdateTrayIcon compares references, so the tray
    // is only reassigned when the choice changes.
    model.PropertyChanged+=(_,_)=>UpdateTrayIcon();
    if(smoke)
    {
        // The smoke window is still shown so layout and rendering run, but it is parked
        // off-screen, kept out of the taskbar and not activated, with an invisible tray.
        tray=new Forms.NotifyIcon{Icon=trayIcons.Select(darkTaskbar,false),Visible=false};
        shell.ShowInTaskbar=false;shell.ShowActivated=false;
        shell.WindowStartupLocation=WindowStartupLocation.Manual;
        shell.Left=-10000;shell.Top=-10000;
    }
    else
    {
        tray=new Forms.NotifyIcon{Text="PelroVel Remote",Icon=trayIcons.Select(darkTaskbar,false),Visible=true,ContextMenuStrip=new Forms.ContextMenuStrip()};
        // Tray menu events arrive from Windows Forms, so each action is queued onto the WPF
        // dispatcher with BeginInvoke.
        tray.ContextMenuStrip.Items.Add("Open PelroVel Remote",null,(_,_)=>Dispatcher.BeginInvoke(new Action(()=>shell.Reveal(false))));
        Forms.ToolStripItem sendText=tray.ContextMenuStrip.Items.Add("Send Text…",null,(_,_)=>Dispatcher.BeginInvoke(new Action(model.OpenTextEntry)));
        // Send Text is re-enabled or disabled each time the menu opens, from the model's current
        // CanSendText.
        tray.ContextMenuStrip.Opening+=(_,_)=>sendText.Enabled=model.CanSendText;
        tray.ContextMenuStrip.Items.Add("Quit",null,(_,_)=>Dispatcher.BeginInvoke(new Func<Task>(QuitAsync)));
        tray.DoubleClick+=(_,_)=>Dispatcher.BeginInvoke(new Action(()=>shell.Reveal(false)));
        // These system event handlers exist only outside smoke mode. SessionSwitch is removed in
        // QuitCoreAsync and the other two in OnExit.
        SystemEvents.SessionSwitch+=SessionSwitch;
        SystemEvents.UserPreferenceChanged+=TrayPreferencesChanged;
        SystemEvents.DisplaySettingsChanged+=TrayDisplayChanged;
    }
    shell.Show();
    // StartAsync runs after the window is shown. Both SmokeAsync and QuitCoreAsync await this
    // task.
    startup=model.StartAsync(smoke);
    if(smoke)_=SmokeAsync(e.Args);
}
/// <summary>
/// Only a session lock is forwarded, and the model is null-checked because this runs later on the
/// dispatcher.
/// </summary>
void SessionSwitch(object sender,SessionSwitchEventArgs e){if(e.Reason==SessionSwitchReason.SessionLock)Dispatcher.BeginInvoke(new Action(()=>model?.SessionLocked()));}
void UpdateTrayIcon()
{
    if(quitting||tray==null||trayIcons==null)return;
    // A remotely controlled Host picks the same red icon whichever taskbar theme is active, as
    // VerifyTrayIcons checks.
    DrawingIcon icon=trayIcons.Select(darkTaskbar,model?.State.BeingRemotelyControlled??false);
    if(!ReferenceEquals(tray.Icon,icon))tray.Icon=icon;
}
void TrayPreferencesChanged(object sender,UserPreferenceChangedEventArgs e)=>Dispatcher.BeginInvoke(new Action(RefreshTrayStyle));
void TrayDisplayChanged(object sender,EventArgs e)=>Dispatcher.BeginInvoke(new Action(RefreshTrayStyle));
void RefreshTrayStyle()
{
    if(quitting||tray==null||trayIcons==null)return;
    darkTaskbar=TrayIcons.IsDarkTaskbar();
    // For example, a small icon width of 12 becomes 16 and 96 becomes 64.
    int size=Math.Clamp(Forms.SystemInformation.SmallIconSize.Width,16,64);
    if(trayIcons.Size!=size)
    {
        // The tray switches to an icon from the new set before the old set is disposed, so the
        // NotifyIcon never holds a disposed icon.
        TrayIcons previous=trayIcons;
        trayIcons=new TrayIcons(size);
        UpdateTrayIcon();
        previous.Dispose();
        return;
    }
    UpdateTrayIcon();
}
static void Require(bool result,string message){if(!result)throw new InvalidOperationException(message);}
/// <summary>
/// Requerying commands and then waiting for ContextIdle lets pending bindings and command states
/// settle. The window content is then drawn at 96 DPI at its actual size and saved as name.png.
/// </summary>
void Render(string directory,string name){CommandManager.InvalidateRequerySuggested();Dispatcher.Invoke(()=>{},DispatcherPriority.ContextIdle);shell.UpdateLayout();var visual=(FrameworkElement)shell.Content;var bitmap=new RenderTargetBitmap((int)visual.ActualWidth,(int)visual.ActualHeight,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using var stream=File.Create(Path.Combine(directory,name+".png"));encoder.Save(stream);}
async Task SmokeAsync(string[] args){
// Uses the path after "--output". If that flag is missing or is the last argument, it uses a temp
// folder named with the process id.
var smokeOutput=Array.IndexOf(args,"--output"); var directory=smokeOutput>=0 && smokeOutput+1<args.Length?Path.GetFullPath(args[smokeOutput+1]):Path.Combine(Path.GetTempPath(),"PelroVelWpfSmoke-"+Environment.ProcessId);
Directory.CreateDirectory(directory);
try{
await startup;
Require(model.Ready && !model.HasError,"Native initialization failed: "+model.Error);
// The smoke run must leave updates and hosting off, so it never changes real behavior.
Require(!model.State.UpdateAvailable && !model.State.HostEnabled,"Smoke must not enable updates or Host");
VerifyTrayIcons();
// The check helpers get a callback so they can save screenshots into the same output folder.
await OnboardingChecks.RunAsync(model,shell,directory,name=>Render(directory,name));
Require(!model.Control.CanExecute(null),"No selection cannot connect");
model.IncludeAudio=true;Require(model.State.IncludeAudio,"Managed-to-native audio preference command");
model.IncludeAudio=false;Require(!model.State.IncludeAudio,"Audio preference reset");
Render(directory,"devices-empty");
model.Navigate.Execute("settings");shell.UpdateLayout(); Require(model.SettingsPage,"Settings navigation"); Render(directory,"settings");
model.Navigate.Execute("about");shell.UpdateLayout(); Require(model.AboutPage && !model.CheckUpdates.CanExecute(null),"Unconfigured updates must be disabled"); Render(directory,"about");
InfoPageChecks.Run(model,shell,name=>Render(directory,name));
model.Navigate.Execute("devices");model.LoadPreviewForTest();shell.UpdateLayout();
Require(model.Devices.Count==2,"Device list");
model.Selected=model.Devices[0]; Require(model.Control.CanExecute(null),"Selection enables connect");
Render(directory,"devices-populated");
// A search with no match must show the empty state, and clearing it must bring back both preview
// devices.
model.Search="NO MATCH"; Require(model.IsEmpty,"Search empty state"); model.Search=""; Require(model.Devices.Count==2,"Clear search");
model.LoadPairingForTest();shell.UpdateLayout();Require(model.HasPairing && model.AcceptPair.CanExecute(null),"Pairing approval available");
// Renders pairing at normal size and again at the window's minimum size to catch clipped layout.
Render(directory,"pairing"); shell.Width=shell.MinWidth;shell.Height=shell.MinHeight;shell.UpdateLayout();Render(directory,"pairing-minimum");
// A remote disconnect status must return the label to Ready and disable Send Text.
model.ApplySnapshotForTest(new Snapshot {Status="Disconnected by remote device"}, null);
Require(model.ConnectionLabel=="Ready","Disconnected UI returns to Ready"); Require(!model.CanSendText,"Send Text is disabled when disconnected");

// Case-insensitive options let the camelCase JSON field set the Snapshot property.
model.ApplySnapshotForTest(JsonSerializer.Deserialize<Snapshot>("{\"canSendText\":true}", new JsonSerializerOptions{PropertyNameCaseInsensitive=true})!, null);
Require(model.CanSendText,"Native capability enables the WPF tray action");
model.ApplySnapshotForTest(new Snapshot(), null);
Require(!model.CanSendText,"Cleanup disables the WPF tray action again");
// Any recorded binding error fails the run and is included in the message.
Require(string.IsNullOrEmpty(bindingErrors?.ToString()),"WPF binding errors: "+bindingErrors);
// On success the model is stopped before the PASS summary is written. AllowClose lets the window
// really close, and the exit code is 0.
await model.StopAsync(); File.WriteAllText(Path.Combine(directory,"result.txt"),"PASS: native initialization / JSON / Getting Started controller/Host flows, persistence, replay, deferral, save failures, busy guards and minimum layout / Mac-style tray artwork, theme, Host state and DPI sizes / selection / search / WPF pages / Info counters, reconnect, minimum layout and Hardware/Software labels / pairing / disconnect state / Send Text capability / disabled update / async shutdown"); shell.AllowClose=true;shell.Close();Shutdown(0);
}catch(Exception exception){File.WriteAllText(Path.Combine(directory,"result.txt"),exception.ToString()); try{if(model!=null)await model.StopAsync();}catch{} if(shell!=null){shell.AllowClose=true;shell.Close();}Shutdown(1);}
}

void VerifyTrayIcons()
{
    // Every listed size builds its own icon set, disposed after its checks.
    foreach (int size in new[] {16, 20, 24, 32, 40, 48, 64})
        using (TrayIcons icons = new(size))
        {
            // These compare Icon object references: the two idle variants must be separate
            // objects, and the controlled variant must be one shared object.
            Require(icons.Select(false, false) != icons.Select(true, false), "Light/dark taskbars use separate black/white icons");
            Require(icons.Select(false, true) == icons.Select(true, true), "Controlled Host is red in either taskbar theme");
            using DrawingBitmap black = icons.Select(false, false).ToBitmap();
            using DrawingBitmap white = icons.Select(true, false).ToBitmap();
            using DrawingBitmap red = icons.Select(false, true).ToBitmap();
            // The top-left pixel must be fully transparent.
            Require(black.Width == size && black.Height == size && black.GetPixel(0, 0).A == 0, "Tray DPI frame dimensions and transparent background");
            int colored = 0;
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    System.Drawing.Color b = black.GetPixel(x, y), w = white.GetPixel(x, y), r = red.GetPixel(x, y);
                    // Alpha must match at every pixel in all three variants. Fully opaque pixels
                    // must be pure black, pure white, or RGB 255,59,48.
                    Require(b.A == w.A && b.A == r.A, "All three variants retain exactly the same Mac silhouette");
                    if (b.A == 255)
                    {
                        colored++;
                        Require(b.R == 0 && b.G == 0 && b.B == 0 && w.R == 255 && w.G == 255 && w.B == 255 && r.R == 255 && r.G == 59 && r.B == 48, "Tray variants have black/white/Mac red foregrounds");
                    }
                }
            // More than four opaque pixels are required, so an empty or near-empty image fails.
            Require(colored > 4, "Tray artwork must not be blank");
        }

    // A snapshot marking this computer as remotely controlled must turn the real tray icon red,
    // and an empty snapshot must restore it.
    Snapshot hosting = JsonSerializer.Deserialize<Snapshot>("{\"beingRemotelyControlled\":true,\"streaming\":true}", new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    model.ApplySnapshotForTest(hosting, null);
    Require(model.State.BeingRemotelyControlled, "Native Host status reaches tray state");
    Require(ReferenceEquals(tray.Icon, trayIcons.Select(darkTaskbar, true)), "Actual NotifyIcon switches red for an active Host");
    model.ApplySnapshotForTest(new Snapshot(), null);
    Require(!model.State.BeingRemotelyControlled, "Disconnect restores idle tray state");
    Require(ReferenceEquals(tray.Icon, trayIcons.Select(darkTaskbar, false)), "Actual NotifyIcon restores monochrome after disconnect");
    // Streaming alone means this computer is controlling another one, so the icon stays
    // monochrome.
    model.ApplySnapshotForTest(new Snapshot { Streaming = true }, null);
    Require(ReferenceEquals(tray.Icon, trayIcons.Select(darkTaskbar, false)), "Controlling another computer must not mark this computer as controlled");
    // darkTaskbar is forced to each theme to test both icons, then restored, and the snapshot is
    // cleared.
    bool originalTaskbarTheme = darkTaskbar;
    darkTaskbar = false;
    UpdateTrayIcon();
    Require(ReferenceEquals(tray.Icon, trayIcons.Select(false, false)), "Light taskbar selects the black status icon");
    darkTaskbar = true;
    UpdateTrayIcon();
    Require(ReferenceEquals(tray.Icon, trayIcons.Select(true, false)), "Dark taskbar selects the white status icon");
    darkTaskbar = originalTaskbarTheme;
    model.ApplySnapshotForTest(new Snapshot(), null);
}
/// <summary>
/// Removes the remaining system event handlers and disposes the tray, the icon sets and the
/// instance mutex.
/// </summary>
protected override void OnExit(ExitEventArgs e){SystemEvents.UserPreferenceChanged -= TrayPreferencesChanged;SystemEvents.DisplaySettingsChanged -= TrayDisplayChanged;tray?.Dispose();trayIcons?.Dispose();single?.Dispose();base.OnExit(e);}}
static class EnglishDialog
{
    /// <summary>
    /// Returns true only when "Disconnect and update" is clicked.
    /// </summary>
    internal static bool Confirm(string message,string title) => Show(message,title,true);
    internal static void ShowError(string message,string title) => Show(message,title,false);
    internal static void ShowInformation(string message,string title) => Show(message,title,false);
    static bool Show(string message,string title,bool confirmation)
    {
        Window dialog = new()
        {
            Title=title, Width=460, SizeToContent=SizeToContent.Height,
            ResizeMode=ResizeMode.NoResize, ShowInTaskbar=false,
            WindowStartupLocation=WindowStartupLocation.CenterOwner,
            Owner=Application.Current.MainWindow,
            Language=System.Windows.Markup.XmlLanguage.GetLanguage("en-US"),
            FontFamily=new FontFamily("Segoe UI"), FontSize=14,
            Background=new SolidColorBrush(Color.FromRgb(243,246,243))
        };
        var panel=new System.Windows.Controls.StackPanel{Margin=new Thickness(24)};
        panel.Children.Add(new System.Windows.Controls.TextBlock{Text=message,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,24)});
        var buttons=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
        if(confirmation)
        {
            var confirm=new System.Windows.Controls.Button{Content="Disconnect and update",MinWidth=160,Margin=new Thickness(0,0,12,0)};
            confirm.Click+=(_,_)=>dialog.DialogResult=true;
            buttons.Children.Add(confirm);
        }
        // The close button is both the cancel and default button, so Enter and Escape both choose
        // the safe option.
        var close=new System.Windows.Controls.Button{Content=confirmation?"Cancel":"OK",MinWidth=90,IsCancel=true,IsDefault=true};
        // OK on an information or error dialog gives true, while Cancel on a confirmation gives
        // false.
        close.Click+=(_,_)=>dialog.DialogResult=!confirmation;
        buttons.Children.Add(close);
        panel.Children.Add(buttons);
        dialog.Content=panel;
        // Focus starts on Cancel or OK rather than on the confirm action.
        dialog.Loaded+=(_,_)=>close.Focus();
        return dialog.ShowDialog()==true;
    }
}
sealed class GettingStartedStore(string directory)
    : IGettingStartedStore
{
    /// <summary>
    /// The "v1" in the file name matches the schema value that LoadAsync requires.
    /// </summary>
    internal string FilePath { get; } = Path.Combine(directory, "getting-started-v1.json");
    /// <summary>
    /// Runs on the thread pool. It returns false when the file or its folder is missing. A schema
    /// other than 1, malformed JSON or a missing property throws instead of being treated as not
    /// completed.
    /// </summary>
    public Task<bool> LoadAsync() => Task.Run(() =>
    {
        string json;
        try { json = File.ReadAllText(FilePath); }
        catch(FileNotFoundException) { return false; }
        catch(DirectoryNotFoundException) { return false; }
        using var document = JsonDocument.Parse(json);
        if(document.RootElement.GetProperty("schema").GetInt32() != 1)
            throw new InvalidDataException("Unsupported Getting Started preference version.");
        return document.RootElement.GetProperty("completed").GetBoolean();
    });

    public Task CompleteAsync() => Task.Run(() =>
    {
        Directory.CreateDirectory(directory);
        // A unique temp name plus FileMode.CreateNew means concurrent writers never share a
        // partial file.
        string temporary=FilePath+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            byte[] bytes=Encoding.UTF8.GetBytes("{\"schema\":1,\"completed\":true}\n");
            using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
            { stream.Write(bytes);stream.Flush(true); }
            File.Move(temporary,FilePath,overwrite:true);
        }
        finally { try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){} }
    });
}
