using System.ComponentModel;
using System.Windows;

namespace PelroVel;

/// <summary>
/// The shell window. Closing it hides it to the tray; only App, when quitting, sets AllowClose.
/// </summary>
public partial class MainWindow : Window
{
    internal bool AllowClose { get; set; }

    internal MainWindow(ShellViewModel model)
    {
        InitializeComponent();
        DataContext = model;
        VersionText.Text = "PelroVel Remote " + typeof(MainWindow).Assembly.GetName().Version?.ToString(3);
        // Only a new guide step starts at the top; pages and refreshes keep the reader's place.
        model.GuideStepChanged += PageScrollViewer.ScrollToTop;
    }

    /// <summary>
    /// Shows, restores and activates the window; attention also lifts it above other windows.
    /// </summary>
    internal void Reveal(bool attention)
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (attention)
        {
            Topmost = true;
            Topmost = false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
