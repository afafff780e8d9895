/*
 * Shows a read-only card for one user's public profile. The constructor fills in the name,
 * initial, avatar, presence and status message once, and nothing updates them afterwards.
 */
using System.Windows;
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop;

public partial class ProfileCardWindow : Window
{
    public ProfileCardWindow(ProfilePublicDto profile)
    {
        InitializeComponent();
        DisplayNameText.Text = profile.DisplayName;
        InitialText.Text = Initial(profile.DisplayName);
        AvatarBrush.ImageSource = AvatarImageService.FromDataUri(profile.AvatarData);
        PresenceText.Text = profile.PresenceStatus;
        // A blank or whitespace-only status message is replaced by fixed placeholder text.
        StatusMessageText.Text = string.IsNullOrWhiteSpace(profile.StatusMessage) ? "No status message." : profile.StatusMessage;
        // Presence is matched without regard to case: "Online" and "Away" each get their own dot
        // colour, and any other value gets a third colour.
        PresenceDot.Fill = profile.PresenceStatus.Equals("Online", StringComparison.OrdinalIgnoreCase)
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(73, 245, 140))
            : profile.PresenceStatus.Equals("Away", StringComparison.OrdinalIgnoreCase)
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 179, 71))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(112, 103, 126));
    }

    /// <summary>
    /// Returns the first character of the trimmed name in upper case, so " anna" gives "A". An
    /// empty or blank name gives "U".
    /// </summary>
    private static string Initial(string value)
    {
        var trimmed = value.Trim();
        return string.IsNullOrWhiteSpace(trimmed) ? "U" : trimmed[..1].ToUpperInvariant();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) DragMove();
    }
}
