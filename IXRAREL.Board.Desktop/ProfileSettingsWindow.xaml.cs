/*
 * Lets the signed-in user edit their own profile, avatar, sound preferences and Discord link. On
 * Loaded it fetches the profile through BoardApiClient, reads the stored ClientSettings and checks
 * the Discord link. Save sends the name, status message and presence, then writes the sound
 * choices and the returned profile to ClientSettings before closing. Avatar upload and removal
 * take effect on the server and in local settings at once, without Save. Changed and
 * UpdatedProfile tell the caller what to refresh after the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop;

public partial class ProfileSettingsWindow : Window
{
    private readonly BoardApiClient _api;
    /// <summary>
    /// Holds the last profile applied to the form. It stays null if loading failed, and Save then
    /// does nothing.
    /// </summary>
    private UserDto? _profile;

    /// <summary>
    /// Set by any successful avatar change, avatar removal or save, so the caller can reload even
    /// when DialogResult is not true.
    /// </summary>
    public bool Changed { get; private set; }
    /// <summary>
    /// Holds the latest profile the server returned from Save, avatar upload or avatar removal. It
    /// stays null if none of these succeeded.
    /// </summary>
    public UserDto? UpdatedProfile { get; private set; }

    public ProfileSettingsWindow(BoardApiClient api)
    {
        InitializeComponent();
        _api = api;
        // Fetching waits for Loaded, so the constructor stays synchronous.
        Loaded += ProfileSettingsWindow_Loaded;
    }

    private async void ProfileSettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _profile = await _api.GetMyProfileAsync();
            ApplyProfile(_profile);

            var settings = ClientSettings.Load();
            ChatSoundsCheck.IsChecked = settings.ChatSoundsEnabled;
            NotificationSoundsCheck.IsChecked = settings.NotificationSoundsEnabled;
            // The stored volume is a fraction and the slider works in percent, clamped to 5–80. So
            // 0.5 shows as 50, 1.0 as 80 and 0.02 as 5.
            VolumeSlider.Value = Math.Clamp(settings.SoundVolume * 100, 5, 80);
            UpdateVolumeText();

            // The Discord check runs last and catches its own errors, so a failure there does not
            // disable Save.
            await RefreshDiscordConnectionAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = FriendlyError(ex);
            // With no profile loaded, Save is disabled so the form cannot submit empty fields.
            SaveButton.IsEnabled = false;
        }
    }

    private void ApplyProfile(UserDto profile)
    {
        _profile = profile;
        DisplayNameBox.Text = profile.DisplayName;
        EmailBox.Text = profile.Email;
        StatusMessageBox.Text = profile.StatusMessage ?? string.Empty;
        // Any presence other than Away, including unknown values, shows as Online. Saving will
        // then send Online.
        AwayPresenceRadio.IsChecked = profile.PresenceStatus.Equals("Away", StringComparison.OrdinalIgnoreCase);
        OnlinePresenceRadio.IsChecked = !AwayPresenceRadio.IsChecked;
        AvatarInitialText.Text = Initial(profile.DisplayName);
        AvatarBrush.ImageSource = AvatarImageService.FromDataUri(profile.AvatarData);
        // Remove is enabled only when an avatar string is present.
        RemoveAvatarButton.IsEnabled = !string.IsNullOrWhiteSpace(profile.AvatarData);
    }

    private async void ChangeAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose profile picture",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.webp|All files|*.*"
        };

        // ShowDialog returns null or false when the picker is dismissed, so only true continues.
        if (dialog.ShowDialog(this) != true) return;

        string? outputPath = null;
        try
        {
            var crop = new AvatarCropWindow(dialog.FileName)
            {
                Owner = this
            };

            // The crop window writes a new image file and reports its path. Cancelling, or an
            // empty path, stops before any upload.
            if (crop.ShowDialog() != true || string.IsNullOrWhiteSpace(crop.OutputPath)) return;
            outputPath = crop.OutputPath;

            StatusText.Text = "Uploading profile picture...";
            var profile = await _api.UploadMyAvatarAsync(outputPath);
            ApplyProfile(profile);
            // The avatar change is written to local settings straight away, because it is not tied
            // to Save.
            PersistLocalProfile(profile);
            Changed = true;
            StatusText.Text = "Profile picture updated.";
        }
        catch (Exception ex)
        {
            StatusText.Text = FriendlyError(ex);
        }
        finally
        {
            // The cropped file is deleted whether the upload succeeded or failed. If cropping was
            // cancelled, outputPath is still null and nothing is deleted. Delete errors are
            // ignored.
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                try { File.Delete(outputPath); } catch { }
            }
        }
    }

    private async void RemoveAvatar_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var profile = await _api.RemoveMyAvatarAsync();
            ApplyProfile(profile);
            PersistLocalProfile(profile);
            Changed = true;
            StatusText.Text = "Profile picture removed.";
        }
        catch (Exception ex)
        {
            StatusText.Text = FriendlyError(ex);
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_profile is null) return;

        // Save stays disabled during the request so it cannot be submitted twice. The finally
        // block re-enables it, including after a failure.
        SaveButton.IsEnabled = false;
        StatusText.Text = string.Empty;

        try
        {
            var presence = AwayPresenceRadio.IsChecked == true ? "Away" : "Online";
            // Name and status message are sent trimmed. This form only ever sends Away or Online
            // as presence.
            var updated = await _api.UpdateMyProfileAsync(new UpdateProfileRequest(
                DisplayNameBox.Text.Trim(),
                StatusMessageBox.Text.Trim(),
                presence));

            // Settings are reloaded from storage rather than kept in memory, so stored values that
            // this handler does not set are kept.
            var settings = ClientSettings.Load();
            settings.ChatSoundsEnabled = ChatSoundsCheck.IsChecked == true;
            settings.NotificationSoundsEnabled = NotificationSoundsCheck.IsChecked == true;
            // Converts slider percent back to a fraction in 0.05–0.8, so 50 becomes 0.5.
            settings.SoundVolume = Math.Clamp(VolumeSlider.Value / 100.0, 0.05, 0.8);
            ApplyProfileToSettings(settings, updated);
            // Local settings are written only after the server accepted the update. If the request
            // throws, nothing is saved locally.
            settings.Save();

            UpdatedProfile = updated;
            Changed = true;
            // Setting DialogResult closes a window opened with ShowDialog and hands true back to
            // the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = FriendlyError(ex);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows "linked" or "not linked" and shows whichever of the Link and Unlink buttons applies.
    /// On error it shows the message and leaves the buttons as they were.
    /// </summary>
    private async Task RefreshDiscordConnectionAsync()
    {
        try
        {
            var status = await _api.GetDiscordConnectionAsync();
            if (status.Linked)
            {
                DiscordConnectionText.Text = "Linked to Discord";
                LinkDiscordButton.Visibility = Visibility.Collapsed;
                UnlinkDiscordButton.Visibility = Visibility.Visible;
            }
            else
            {
                DiscordConnectionText.Text = "Not linked";
                LinkDiscordButton.Visibility = Visibility.Visible;
                UnlinkDiscordButton.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            DiscordConnectionText.Text = "Could not check Discord connection";
            DiscordStatusText.Text = FriendlyError(ex);
        }
    }

    /// <summary>
    /// Opens the authorization URL from the server in the default browser. It then polls with the
    /// returned state value once a second until the server reports something other than pending, or
    /// ten minutes pass.
    /// </summary>
    private async void LinkDiscord_Click(object sender, RoutedEventArgs e)
    {
        LinkDiscordButton.IsEnabled = false;
        UnlinkDiscordButton.IsEnabled = false;
        DiscordStatusText.Foreground = System.Windows.Media.Brushes.Gainsboro;
        DiscordStatusText.Text = "Starting Discord link...";

        try
        {
            var start = await _api.StartDiscordLinkAsync();
            // If linking is unavailable, or either the URL or the state is missing, it cannot go
            // on. The server's own message is shown if it sent one.
            if (!start.Available || string.IsNullOrWhiteSpace(start.AuthorizationUrl) || string.IsNullOrWhiteSpace(start.State))
            {
                DiscordStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                DiscordStatusText.Text = start.Message ?? "Discord linking is not configured on this Board server.";
                return;
            }

            // UseShellExecute lets the system open the URL in the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = start.AuthorizationUrl,
                UseShellExecute = true
            });
            DiscordStatusText.Text = "Complete Discord linking in your browser...";

            // One token limits both the wait and each poll request. When it fires, Task.Delay or
            // the poll throws OperationCanceledException, which is reported below as a timeout.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            while (!timeout.IsCancellationRequested)
            {
                await Task.Delay(1000, timeout.Token);
                var poll = await _api.PollDiscordAuthAsync(start.State, timeout.Token);
                // Any status other than pending ends the loop: "linked" succeeds, "conflict" asks
                // the user, and anything else is a failure.
                if (!poll.Status.Equals("pending", StringComparison.OrdinalIgnoreCase))
                {
                    if (poll.Status.Equals("linked", StringComparison.OrdinalIgnoreCase))
                    {
                        DiscordStatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
                        DiscordStatusText.Text = string.IsNullOrWhiteSpace(poll.DiscordDisplayName)
                            ? "Discord linked successfully."
                            : $"Discord linked successfully as {poll.DiscordDisplayName}.";
                        await RefreshDiscordConnectionAsync();
                        return;
                    }

                    // Conflict means this Discord account already belongs to another Board
                    // account. The link is moved and the accounts are merged only after the user
                    // answers Yes, using the same state value.
                    if (poll.Status.Equals("conflict", StringComparison.OrdinalIgnoreCase))
                    {
                        var existingAccount = string.IsNullOrWhiteSpace(poll.ExistingBoardDisplayName)
                            ? "another Board account"
                            : poll.ExistingBoardDisplayName;
                        var discordAccount = string.IsNullOrWhiteSpace(poll.DiscordDisplayName)
                            ? "this Discord account"
                            : poll.DiscordDisplayName;

                        var merge = MessageBox.Show(this,
                            $"{discordAccount} is already linked to '{existingAccount}'.\n\nMove the Discord link to THIS Board account and merge the duplicate account's workspace memberships, assignments, favourites and authored Board data here?\n\nThe duplicate account's active sessions will be signed out.",
                            "Merge Discord-linked Board account",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Warning);

                        if (merge != MessageBoxResult.Yes)
                        {
                            DiscordStatusText.Foreground = System.Windows.Media.Brushes.Gainsboro;
                            DiscordStatusText.Text = "Discord linking was left unchanged.";
                            return;
                        }

                        await _api.ConfirmDiscordLinkAsync(start.State, timeout.Token);
                        DiscordStatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
                        DiscordStatusText.Text = "Discord link moved to this Board account and duplicate memberships/data were merged.";
                        await RefreshDiscordConnectionAsync();
                        return;
                    }

                    // For any other status, the server's error text is shown, or a generic message
                    // if it sent none.
                    DiscordStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                    DiscordStatusText.Text = poll.Error ?? "Discord linking failed.";
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            DiscordStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            DiscordStatusText.Text = "Discord linking timed out. Try again.";
        }
        catch (Exception ex)
        {
            DiscordStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            DiscordStatusText.Text = FriendlyError(ex);
        }
        finally
        {
            // Both buttons are re-enabled on every exit. RefreshDiscordConnectionAsync has already
            // chosen which of them is visible.
            LinkDiscordButton.IsEnabled = true;
            UnlinkDiscordButton.IsEnabled = true;
        }
    }

    private async void UnlinkDiscord_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(this,
            "Unlink Discord from this Board account?\n\nEmail/password sign-in will continue to work, but Discord sign-in will no longer open this account until you link it again.",
            "Unlink Discord",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Only Yes goes on to unlink.
        if (result != MessageBoxResult.Yes) return;

        try
        {
            LinkDiscordButton.IsEnabled = false;
            UnlinkDiscordButton.IsEnabled = false;
            await _api.UnlinkDiscordAsync();
            DiscordStatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
            DiscordStatusText.Text = "Discord unlinked.";
            await RefreshDiscordConnectionAsync();
        }
        catch (Exception ex)
        {
            DiscordStatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
            DiscordStatusText.Text = FriendlyError(ex);
        }
        finally
        {
            LinkDiscordButton.IsEnabled = true;
            UnlinkDiscordButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The preview uses the same 0.05–0.8 fraction that Save stores, so the test sound matches what
    /// will be saved.
    /// </summary>
    private void TestChatSound_Click(object sender, RoutedEventArgs e)
        => SoundService.PreviewChat(Math.Clamp(VolumeSlider.Value / 100.0, 0.05, 0.8));

    private void TestNotificationSound_Click(object sender, RoutedEventArgs e)
        => SoundService.PreviewNotification(Math.Clamp(VolumeSlider.Value / 100.0, 0.05, 0.8));

    private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateVolumeText();

    private void UpdateVolumeText()
    {
        // The null check covers ValueChanged arriving before both named elements exist. The value
        // is rounded to a whole percent, so 42.6 shows as "43%".
        if (VolumeText is not null && VolumeSlider is not null)
            VolumeText.Text = $"{Math.Round(VolumeSlider.Value):0}%";
    }

    /// <summary>
    /// Used after avatar upload and removal. It writes the profile to local settings at once and
    /// records it in UpdatedProfile.
    /// </summary>
    private void PersistLocalProfile(UserDto profile)
    {
        var settings = ClientSettings.Load();
        ApplyProfileToSettings(settings, profile);
        settings.Save();
        UpdatedProfile = profile;
    }

    /// <summary>
    /// Copies only the identity, avatar and presence fields. Sound settings on the same object are
    /// left unchanged.
    /// </summary>
    private static void ApplyProfileToSettings(ClientSettings settings, UserDto profile)
    {
        settings.CurrentUserId = profile.Id;
        settings.UserEmail = profile.Email;
        settings.DisplayName = profile.DisplayName;
        settings.AvatarData = profile.AvatarData;
        settings.StatusMessage = profile.StatusMessage;
        settings.PresenceStatus = profile.PresenceStatus;
    }

    /// <summary>
    /// Same rule as the profile card: the first character of the trimmed name in upper case, or "U"
    /// when blank.
    /// </summary>
    private static string Initial(string value)
    {
        var trimmed = value.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? "U" : trimmed[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Builds status text by searching the exception message. "404" or "Not Found" gives a note
    /// that the server lacks the profile route, and "401" or "Unauthorized" asks the user to sign
    /// in again. Anything else is shown as it is. The match is plain text, so those codes anywhere
    /// in a message trigger the mapping.
    /// </summary>
    private static string FriendlyError(Exception ex)
    {
        var message = ex.Message?.Trim() ?? "An unknown error occurred.";
        if (message.Contains("404", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Not Found", StringComparison.OrdinalIgnoreCase))
        {
            return "This profile screen is ahead of the server currently running. The profile API route was not found (404). Publish/deploy the Profile / Avatar / Identity + Sounds server pass, then try again.";
        }
        if (message.Contains("401", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase))
        {
            return "Your Board session is no longer authorised. Sign in again and retry.";
        }
        return message;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove needs the left mouse button to be down, so it is called only while that button
        // is pressed.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
