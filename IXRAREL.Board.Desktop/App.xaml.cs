using System.Windows;
using IXRAREL.Board.Desktop.Services;

namespace IXRAREL.Board.Desktop;

/// <summary>
/// Signs in (or reuses a saved session), then shows MainWindow; signing out comes back to the
/// sign-in window. Shutdown is explicit because the sign-in dialog is shown while no other window
/// is open.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var settings = ClientSettings.Load();
        if (!string.IsNullOrWhiteSpace(settings.AuthToken))
        {
            try
            {
                using var api = new BoardApiClient(settings.ApiBaseUrl, settings.AuthToken);
                // GetMeAsync reads a refused or expired token as null.
                if (await api.GetMeAsync() is not null)
                {
                    ShowMainWindow(settings);
                    return;
                }

                settings.ClearAuth();
            }
            catch
            {
                // The server could not be reached; the token is kept and the user signs in again.
            }
        }

        ShowSignIn(settings);
    }

    private void ShowSignIn(ClientSettings settings)
    {
        var login = new LoginWindow(settings);
        login.ContentRendered += DesktopStartup.CloseSplash;
        if (login.ShowDialog() != true)
        {
            Shutdown();
            return;
        }

        ShowMainWindow(settings);
    }

    private void ShowMainWindow(ClientSettings settings)
    {
        var window = new MainWindow(settings);
        window.ContentRendered += DesktopStartup.CloseSplash;
        window.Closed += (_, _) =>
        {
            if (window.SignedOut) ShowSignIn(ClientSettings.Load());
            else Shutdown();
        };
        MainWindow = window;
        window.Show();
    }
}
