/*
 * Shows a splash image, then builds and runs the WPF App. The splash is closed by CloseSplash when
 * it runs as a window's ContentRendered handler, or by the finally block once Run returns.
 */
using System;
using System.Windows;

namespace IXRAREL.Board.Desktop;

internal static class DesktopStartup
{
    private static SplashScreen? _splash;

    [STAThread]
    public static void Main()
    {
        _splash = new SplashScreen("Assets/Splash/ixrarel-board-splash.png");
        // Passing false keeps the splash up until Close is called.
        _splash.Show(false);

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        finally
        {
            _splash?.Close(TimeSpan.Zero);
            _splash = null;
        }
    }

    internal static void CloseSplash(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            // Unhooking the handler means a window closes the splash only on its first render.
            window.ContentRendered -= CloseSplash;
        }

        _splash?.Close(TimeSpan.Zero);
        _splash = null;
    }
}
