/*
 * Persists the desktop client's server address, signed-in user profile, last opened workspace and
 * project, and sound and notification preferences as indented JSON under the user's local
 * application data folder. Load reads the file or creates it with defaults. ApplyAuth and
 * ClearAuth write at once, but setting a property alone writes nothing, so callers must call Save
 * afterwards. Other services keep their own files in SettingsDirectory.
 */
using System.IO;
using System.Text.Json;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop.Services;

public sealed class ClientSettings
{
    public string ApiBaseUrl { get; set; } = "https://tasks.example";
    public string? AuthToken { get; set; }
    public Guid? CurrentUserId { get; set; }
    public string? UserEmail { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarData { get; set; }
    public string? StatusMessage { get; set; }
    public string PresenceStatus { get; set; } = "Online";
    public bool DoNotDisturb { get; set; }
    public Guid? LastWorkspaceId { get; set; }
    public Guid? LastProjectId { get; set; }
    public bool ChatSoundsEnabled { get; set; } = true;
    public bool NotificationSoundsEnabled { get; set; } = true;
    public string NotificationDeliveryMode { get; set; } = "InApp";
    public double SoundVolume { get; set; } = 0.35;

    public static string SettingsDirectory { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "IXRAREL", "Board");
    public static string SettingsPath { get; } = Path.Combine(SettingsDirectory, "client.json");

    public static ClientSettings Load()
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            // On first run the defaults are written, so later loads find a file.
            if (!File.Exists(SettingsPath))
            {
                var initial = new ClientSettings();
                initial.Save();
                return initial;
            }

            // Properties absent from the JSON keep their initializer defaults, and a file holding
            // only null also yields defaults.
            return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath)) ?? new ClientSettings();
        }
        catch
        {
            // A read or parse failure returns defaults without writing them, so the existing file
            // stays until the next Save.
            return new ClientSettings();
        }
    }

    /// <summary>
    /// Copies the token and profile from a sign-in response and persists them; preferences and the
    /// last workspace and project are kept.
    /// </summary>
    public void ApplyAuth(AuthResponse response)
    {
        AuthToken = response.Token;
        CurrentUserId = response.User.Id;
        UserEmail = response.User.Email;
        DisplayName = response.User.DisplayName;
        AvatarData = response.User.AvatarData;
        StatusMessage = response.User.StatusMessage;
        PresenceStatus = response.User.PresenceStatus;
        Save();
    }

    /// <summary>
    /// Forgets the last workspace and project as well, but keeps the server address and all sound,
    /// notification and do-not-disturb preferences.
    /// </summary>
    public void ClearAuth()
    {
        AuthToken = null;
        CurrentUserId = null;
        UserEmail = null;
        DisplayName = null;
        AvatarData = null;
        StatusMessage = null;
        PresenceStatus = "Online";
        LastWorkspaceId = null;
        LastProjectId = null;
        Save();
    }

    public void Save()
    {
        // Unlike Load, I/O errors here propagate to the caller.
        Directory.CreateDirectory(SettingsDirectory);
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(SettingsPath, json);
    }
}
