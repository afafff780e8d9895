using IXRAREL.Board.Desktop.Services;
using IXRAREL.Board.Shared.Contracts;
using Xunit;

namespace IXRAREL.Board.Tests;

/// <summary>
/// Tests in this collection share one running server and run one at a time, which the clock changes
/// below depend on.
/// </summary>
[Collection("server")]
public sealed class AccountTests(BoardServerFixture server)
{
    [Fact]
    public async Task Register_then_sign_in_gives_a_session_and_a_private_workspace()
    {
        // The server is shared across tests and refuses a repeated email, so each run needs its
        // own address.
        var email = $"ann-{Guid.NewGuid():N}@example.test";
        using var anonymous = new BoardApiClient(server.BaseUrl);
        await anonymous.RegisterAsync(new RegisterRequest(email, "pw-1", "Ann"));

        // Upper-casing the email checks that sign-in matches the address regardless of case.
        var auth = await anonymous.LoginAsync(new LoginRequest(email.ToUpperInvariant(), "pw-1"));
        using var api = new BoardApiClient(server.BaseUrl, auth.Token);

        Assert.Equal("Ann", (await api.GetMeAsync())!.DisplayName);
        var workspace = await api.OwnWorkspaceAsync();
        Assert.False(workspace.IsShared);
        Assert.Equal("Owner", workspace.CurrentUserRole);
    }

    [Fact]
    public async Task Refusals_carry_the_servers_message()
    {
        var (_, auth) = await server.SignUpAsync("Ann");
        using var anonymous = new BoardApiClient(server.BaseUrl);

        var wrongPassword = await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.LoginAsync(new LoginRequest(auth.User.Email, "wrong")));
        // The upper-cased copy of an existing email must still count as a duplicate.
        var duplicate = await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.RegisterAsync(new RegisterRequest(auth.User.Email.ToUpperInvariant(), "x", "")));
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => anonymous.RegisterAsync(new RegisterRequest("", "x", "")));

        Assert.Equal("Invalid email or password.", wrongPassword.Message);
        Assert.Equal("An account with this email already exists.", duplicate.Message);
        Assert.Equal("Email and password are required.", missing.Message);
    }

    [Fact]
    public async Task An_expired_or_signed_out_token_reads_as_null_and_is_refused()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        try
        {
            // Moving the clock one minute past TokenLifetime makes the token expire. The finally
            // block resets it so later tests on the shared server see normal time.
            server.Clock.Offset = Stubs.BoardServer.BoardStore.TokenLifetime + TimeSpan.FromMinutes(1);
            // An expired token makes GetMeAsync return null rather than throw. Other calls throw
            // with a "Sign in again" message.
            Assert.Null(await api.GetMeAsync());
        }
        finally
        {
            server.Clock.Offset = TimeSpan.Zero;
        }

        Assert.NotNull(await api.GetMeAsync());
        await api.LogoutAsync();
        Assert.Null(await api.GetMeAsync());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetWorkspacesAsync());
        Assert.Contains("Sign in again", refused.Message);
    }

    /// <summary>Opens the authorization URL as the browser does, approving as that Discord account.</summary>
    private async Task ApproveAsync(DiscordAuthStartDto start, string discordName)
    {
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(start.AuthorizationUrl);
        // The first request only checks that the consent page renders. The second, with a name, is
        // the approval itself.
        Assert.Contains("<form", page);
        (await browser.GetAsync($"{start.AuthorizationUrl}&name={Uri.EscapeDataString(discordName)}")).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Discord_link_then_sign_in_opens_the_linked_account()
    {
        var (api, auth) = await server.SignUpAsync("Ann");
        // The random suffix stops links made by other tests on the shared server from matching
        // this name.
        var discordName = "ann#" + Guid.NewGuid().ToString("N")[..6];
        var link = await api.StartDiscordLinkAsync();
        // Before the browser approves, polling reports "pending".
        Assert.Equal("pending", (await api.PollDiscordAuthAsync(link.State)).Status);
        await ApproveAsync(link, discordName);
        var linked = await api.PollDiscordAuthAsync(link.State);
        Assert.Equal("linked", linked.Status);
        Assert.Equal(discordName, (await api.GetDiscordConnectionAsync()).DiscordDisplayName);

        using var anonymous = new BoardApiClient(server.BaseUrl);
        var signIn = await anonymous.StartDiscordAuthAsync();
        Assert.True(signIn.Available);
        await ApproveAsync(signIn, discordName);
        var complete = await anonymous.PollDiscordAuthAsync(signIn.State);
        Assert.Equal("complete", complete.Status);
        Assert.Equal(auth.User.Id, complete.Auth!.User.Id);

        // After unlinking, the same Discord name no longer opens any Board account.
        Assert.False((await api.UnlinkDiscordAsync()).Linked);
        var again = await anonymous.StartDiscordAuthAsync();
        await ApproveAsync(again, discordName);
        var failed = await anonymous.PollDiscordAuthAsync(again.State);
        Assert.Equal("failed", failed.Status);
        Assert.Contains("No Board account is linked", failed.Error);
    }

    [Fact]
    public async Task Discord_conflict_confirmed_moves_the_link_and_merges_the_other_account()
    {
        var (ann, annAuth) = await server.SignUpAsync("Ann");
        var (bob, bobAuth) = await server.SignUpAsync("Bob");
        var discordName = "shared#" + Guid.NewGuid().ToString("N")[..6];
        var first = await ann.StartDiscordLinkAsync();
        await ApproveAsync(first, discordName);
        await ann.PollDiscordAuthAsync(first.State);
        var annWorkspace = await ann.OwnWorkspaceAsync();
        var (_, task) = await ann.ProjectWithTaskAsync(annWorkspace.Id);
        await ann.UpdateTaskAssigneesAsync(task.Id, [annAuth.User.Id]);

        var second = await bob.StartDiscordLinkAsync();
        await ApproveAsync(second, discordName);
        var conflict = await bob.PollDiscordAuthAsync(second.State);
        Assert.Equal("conflict", conflict.Status);
        Assert.Equal("Ann", conflict.ExistingBoardDisplayName);
        Assert.Equal(discordName, conflict.DiscordDisplayName);

        // Confirming moves the link to Bob and merges Ann into him. Ann's token stops working, her
        // workspace becomes Bob's with the Owner role, and her task assignment passes to Bob.
        var moved = await bob.ConfirmDiscordLinkAsync(second.State);

        Assert.True(moved.Linked);
        Assert.Null(await ann.GetMeAsync());
        Assert.Contains(await bob.GetWorkspacesAsync(), w => w.Id == annWorkspace.Id && w.CurrentUserRole == "Owner");
        Assert.Equal(bobAuth.User.Id, (await bob.GetTaskReadinessAsync(task.Id)).Assignees.Single().UserId);
    }

    [Fact]
    public async Task Profile_update_avatar_upload_and_removal()
    {
        var (api, auth) = await server.SignUpAsync("Ann");
        var (other, _) = await server.SignUpAsync("Bob");

        // Surrounding spaces in the display name are expected to be trimmed.
        var updated = await api.UpdateMyProfileAsync(new UpdateProfileRequest(" Annie ", "On leave", "Away"));
        Assert.Equal("Annie", updated.DisplayName);
        // The expected data URL is the image/png prefix followed by these exact bytes in base64.
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
        var withAvatar = await api.UploadMyAvatarAsync(BoardSteps.TempFile("me.png", png));
        Assert.Equal("data:image/png;base64," + Convert.ToBase64String(png), withAvatar.AvatarData);

        var card = await other.GetPublicProfileAsync(auth.User.Id);
        Assert.Equal(("Annie", "On leave", "Away", withAvatar.AvatarData), (card.DisplayName, card.StatusMessage, card.PresenceStatus, card.AvatarData));
        Assert.Null((await api.RemoveMyAvatarAsync()).AvatarData);
        // A display name that is only whitespace is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.UpdateMyProfileAsync(new UpdateProfileRequest(" ", "", "Online")));
    }
}
