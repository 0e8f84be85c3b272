/*
 * Loads three tray icon variants from the application's resources at one clamped size, picks one
 * from the taskbar theme and the remote-control state, and disposes all of them together. It also
 * declares the store interface used for the guide's completed flag.
 */
using System.Drawing;
using System.IO;
using System.Security;
using System.Windows;
using Microsoft.Win32;

namespace PelroVel;

internal interface IGettingStartedStore
{
    Task<bool> LoadAsync();
    Task CompleteAsync();
}

internal sealed class TrayIcons : IDisposable
{
    private readonly Icon black;
    private readonly Icon white;
    private readonly Icon red;
    internal int Size { get; }

    internal TrayIcons(int size)
    {
        // Sizes outside 16–64 are clamped, so 8 loads at 16 and 128 at 64.
        Size = Math.Clamp(size, 16, 64);
        black = Load("Black", Size);
        // If a later variant fails to load, the ones already loaded are disposed before the
        // exception propagates.
        try { white = Load("White", Size); try { red = Load("Red", Size); } catch { white.Dispose(); throw; } }
        catch { black.Dispose(); throw; }
    }

    private static Icon Load(string variant, int size)
    {
        using var source = System.Windows.Application.GetResourceStream(
            new Uri("pack://application:,,,/Assets/Tray-" + variant + ".ico")).Stream;
        // A clone is returned because the loaded icon and its stream are disposed when this method
        // exits.
        using var loaded = new Icon(source, size, size);
        return (Icon)loaded.Clone();
    }

    /// <summary>
    /// Being controlled always selects red, whatever the taskbar theme.
    /// </summary>
    internal Icon Select(bool darkTaskbar, bool beingControlled) =>
        beingControlled ? red : darkTaskbar ? white : black;

    internal static bool IsDarkTaskbar()
    {
        try
        {
            // A missing or non-integer value, 0, or a denied read all count as a dark taskbar.
            return Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                "SystemUsesLightTheme", 0) is not int light || light == 0;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException or IOException)
        {
            return true;
        }
    }

    public void Dispose() { black.Dispose(); white.Dispose(); red.Dispose(); }
}
