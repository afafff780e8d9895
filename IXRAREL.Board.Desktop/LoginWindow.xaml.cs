/*
 * Shows a sign-in dialog that checks the server URL, stores it in the shared ClientSettings and
 * authenticates through a short-lived BoardApiClient. The user can sign in or register with email
 * and password, or use Discord, where the browser is opened and the server is polled until the
 * flow ends. On success the auth response is applied to the settings and the dialog closes with
 * true. Otherwise the message appears in StatusText and the buttons are enabled again. The URL is
 * saved before authentication is tried, so a failed attempt still keeps the entered server.
 */
using System.Windows;
using System.Windows.Media;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop;

public partial class LoginWindow : Window
{
    private readonly ClientSettings _settings;

    public LoginWindow(ClientSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        ServerUrlBox.Text = settings.ApiBaseUrl;
        EmailBox.Text = settings.UserEmail ?? string.Empty;
        // Focus goes to the first empty field, checked in the order server URL, email, password.
        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(ServerUrlBox.Text))
                ServerUrlBox.Focus();
            else if (string.IsNullOrWhiteSpace(EmailBox.Text))
                EmailBox.Focus();
            else
                PasswordInput.Focus();
        };
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        await AuthenticateAsync(register: false);
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        await AuthenticateAsync(register: true);
    }

    private async void DiscordSignIn_Click(object sender, RoutedEventArgs e)
    {
        StatusText.Text = string.Empty;
        DiscordSignInButton.IsEnabled = false;
        SignInButton.IsEnabled = false;
        RegisterButton.IsEnabled = false;

        try
        {
            var url = ServerUrlBox.Text.Trim();
            // Relative URLs and schemes other than http or https are rejected. A return here still
            // runs the finally block, which re-enables the buttons.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                StatusText.Text = "Enter a valid Board server URL.";
                return;
            }

            _settings.ApiBaseUrl = url.TrimEnd('/');
            _settings.Save();

            using var api = new BoardApiClient(_settings.ApiBaseUrl);
            var start = await api.StartDiscordAuthAsync();
            // A state value is required because it is the key used for polling below.
            if (!start.Available || string.IsNullOrWhiteSpace(start.AuthorizationUrl) || string.IsNullOrWhiteSpace(start.State))
            {
                StatusText.Text = start.Message ?? "Discord sign-in is not configured on this Board server.";
                return;
            }

            // The URL comes from the server, so it is limited to http or https before it is handed
            // to the shell, which would otherwise launch whatever scheme it names.
            if (!Uri.TryCreate(start.AuthorizationUrl, UriKind.Absolute, out var authUri)
                || authUri.Scheme is not ("http" or "https"))
            {
                StatusText.Text = "Discord sign-in failed.";
                return;
            }

            // With UseShellExecute set to true, the URL opens in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = authUri.AbsoluteUri,
                UseShellExecute = true,
            });

            StatusText.Foreground = Brushes.Gainsboro;
            StatusText.Text = "Complete Discord sign-in in your browser…";

            // Polls about once a second for up to ten minutes. When the token fires, Task.Delay or
            // the poll throws OperationCanceledException, which the catch below reports as a
            // timeout.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            while (!cts.IsCancellationRequested)
            {
                await Task.Delay(1000, cts.Token);
                var poll = await api.PollDiscordAuthAsync(start.State, cts.Token);

                // Status matching ignores case. A status of "complete" with no Auth, or any status
                // that is not recognised, falls through to the error branch.
                if (poll.Status.Equals("pending", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (poll.Status.Equals("complete", StringComparison.OrdinalIgnoreCase) && poll.Auth is not null)
                {
                    _settings.ApplyAuth(poll.Auth);
                    DialogResult = true;
                    return;
                }

                // The Gainsboro colour set earlier marks progress text, and failures switch it to
                // IndianRed.
                StatusText.Foreground = Brushes.IndianRed;
                StatusText.Text = poll.Error ?? "Discord sign-in failed.";
                return;
            }
        }
        catch (OperationCanceledException)
        {
            StatusText.Foreground = Brushes.IndianRed;
            StatusText.Text = "Discord sign-in timed out. Try again.";
        }
        catch (Exception ex)
        {
            StatusText.Foreground = Brushes.IndianRed;
            StatusText.Text = ex.Message;
        }
        finally
        {
            DiscordSignInButton.IsEnabled = true;
            SignInButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sign-in and register share this path. Register also sends the trimmed display name.
    /// </summary>
    private async Task AuthenticateAsync(bool register)
    {
        StatusText.Text = "";
        SignInButton.IsEnabled = false;
        RegisterButton.IsEnabled = false;

        try
        {
            var url = ServerUrlBox.Text.Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            {
                StatusText.Text = "Enter a valid Board server URL.";
                return;
            }

            var email = EmailBox.Text.Trim();
            // The password is used exactly as typed, while the email is trimmed.
            var password = PasswordInput.Password;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            {
                StatusText.Text = "Email and password are required.";
                return;
            }

            _settings.ApiBaseUrl = url.TrimEnd('/');
            _settings.Save();

            // The client is disposed when the method exits, so only the settings carry the
            // authentication forward.
            using var api = new BoardApiClient(_settings.ApiBaseUrl);
            var response = register
                ? await api.RegisterAsync(new RegisterRequest(email, password, DisplayNameBox.Text.Trim()))
                : await api.LoginAsync(new LoginRequest(email, password));

            // Setting DialogResult to true closes the dialog and hands control back to the caller.
            _settings.ApplyAuth(response);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = ex.Message;
        }
        finally
        {
            SignInButton.IsEnabled = true;
            RegisterButton.IsEnabled = true;
        }
    }
}
