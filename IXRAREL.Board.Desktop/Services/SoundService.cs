/*
 * Plays short WAV files from the application's Assets/Sounds folder for chat and notification
 * events, honouring the saved sound toggles and volume and throttling bursts. Each sound gets its
 * own MediaPlayer, kept in a static list while it plays and removed when it ends or fails.
 */
using System.IO;
using System.Media;
using System.Windows.Media;

namespace IXRAREL.Board.Desktop.Services;

public static class SoundService
{
    private static readonly object Gate = new();
    private static readonly List<MediaPlayer> ActivePlayers = new();
    private static long _lastChatTicks;
    private static long _lastNotificationTicks;

    public static void PlayChat(bool force = false)
    {
        // Settings are read from disk on each call, so changed toggles and volume apply at once.
        // force skips both the toggle and the throttle and does not update the last-play time.
        var settings = ClientSettings.Load();
        if (!force && !settings.ChatSoundsEnabled) return;
        if (!force && !CanPlay(ref _lastChatTicks, 350)) return;
        Play("chat.wav", settings.SoundVolume);
    }

    public static void PlayNotification(bool force = false)
    {
        var settings = ClientSettings.Load();
        if (!force && !settings.NotificationSoundsEnabled) return;
        if (!force && !CanPlay(ref _lastNotificationTicks, 650)) return;
        Play("notification.wav", settings.SoundVolume);
    }

    public static void PreviewChat(double volume) => Play("chat.wav", volume);
    public static void PreviewNotification(double volume) => Play("notification.wav", volume);

    /// <summary>
    /// Example with 350 ms: a play at tick 1000 records 1000; a call at 1200 is refused without
    /// updating the time, and one at 1400 plays and records 1400.
    /// </summary>
    private static bool CanPlay(ref long lastTicks, long debounceMilliseconds)
    {
        var now = Environment.TickCount64;
        if (now - lastTicks < debounceMilliseconds) return false;
        lastTicks = now;
        return true;
    }

    private static void Play(string fileName, double volume)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds", fileName);
            if (!File.Exists(path)) return;

            // Volume is kept within 0.05 to 0.8, so the default 0.35 passes unchanged and 1.0
            // plays at 0.8.
            var player = new MediaPlayer { Volume = Math.Clamp(volume, 0.05, 0.8) };
            player.MediaEnded += (_, _) =>
            {
                lock (Gate) ActivePlayers.Remove(player);
                player.Close();
            };
            player.MediaFailed += (_, _) => Finish(null, EventArgs.Empty);
            void Finish(object? _, EventArgs __)
            {
                lock (Gate) ActivePlayers.Remove(player);
                player.Close();
            }
            // The list holds a reference to the player until playback ends or fails.
            lock (Gate) ActivePlayers.Add(player);
            player.Open(new Uri(path));
            player.Play();
        }
        catch
        {
        }
    }
}
