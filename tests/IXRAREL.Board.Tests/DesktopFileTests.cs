/*
 * Checks the desktop's local persistence: ClientSettings and the recent-emoji list are saved to
 * files and loaded back, in the temporary data folder the test setup chooses. These files outlive
 * each test, so the checks rely on tests running one at a time.
 */
using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;
using Xunit;

namespace IXRAREL.Board.Tests;

public sealed class ClientSettingsTests
{
    [Fact]
    public void A_corrupt_file_loads_as_defaults_and_stays_untouched()
    {
        Directory.CreateDirectory(ClientSettings.SettingsDirectory);
        // Given invalid JSON, Load must fall back to defaults, including this API base URL, and
        // must leave the bad file unchanged.
        File.WriteAllText(ClientSettings.SettingsPath, "{ not json");

        var settings = ClientSettings.Load();

        Assert.Null(settings.AuthToken);
        Assert.Equal("https://tasks.example", settings.ApiBaseUrl);
        Assert.Equal("{ not json", File.ReadAllText(ClientSettings.SettingsPath));
    }

    [Fact]
    public void ApplyAuth_survives_a_reload_and_ClearAuth_keeps_only_preferences()
    {
        var user = new UserDto(Guid.NewGuid(), "ann@example.test", "Ann", StatusMessage: "Busy", PresenceStatus: "Away");
        var settings = new ClientSettings { ChatSoundsEnabled = false, SoundVolume = 0.6, LastWorkspaceId = Guid.NewGuid(), LastProjectId = Guid.NewGuid() };
        // ApplyAuth saves on its own: a fresh Load reads back the token, user id and presence.
        settings.ApplyAuth(new AuthResponse("token-1", DateTimeOffset.UtcNow.AddDays(1), user));

        var reloaded = ClientSettings.Load();
        Assert.Equal("token-1", reloaded.AuthToken);
        Assert.Equal(user.Id, reloaded.CurrentUserId);
        Assert.Equal("Away", reloaded.PresenceStatus);

        // ClearAuth saves too: the auth token, user, last workspace and last project are removed,
        // presence resets to Online, and sound preferences stay.
        reloaded.ClearAuth();
        var cleared = ClientSettings.Load();
        Assert.Null(cleared.AuthToken);
        Assert.Null(cleared.CurrentUserId);
        Assert.Null(cleared.LastWorkspaceId);
        Assert.Null(cleared.LastProjectId);
        Assert.Equal("Online", cleared.PresenceStatus);
        Assert.False(cleared.ChatSoundsEnabled);
        Assert.Equal(0.6, cleared.SoundVolume);
    }
}

public sealed class EmojiRecentStoreTests
{
    [Fact]
    public void Keeps_the_newest_first_without_repeats_capped_at_32_and_ignores_blanks()
    {
        // Forty adds leave the newest 32, e39 down to e8. Re-adding e35 moves it to the front
        // instead of adding a duplicate, and the blank add changes nothing, so e39 is second and
        // e7 is gone.
        for (var i = 0; i < 40; i++) EmojiRecentStore.Add($"e{i}");
        EmojiRecentStore.Add("e35");
        EmojiRecentStore.Add("  ");

        var recent = EmojiRecentStore.Load();

        Assert.Equal(32, recent.Count);
        Assert.Equal("e35", recent[0]);
        Assert.Equal("e39", recent[1]);
        Assert.Single(recent, e => e == "e35");
        Assert.DoesNotContain("e7", recent);
    }
}
