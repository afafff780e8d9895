/*
 * Integration tests drive a running board server through the desktop API client to check workspace
 * rules: invite codes, role capabilities, email invites, role changes, role labels, ownership
 * transfer and export. Each test signs up fresh accounts through the fixture, so no test depends
 * on data left by another. Server refusals surface as InvalidOperationException, and several tests
 * compare its message word for word.
 */
using System.Text.Json;
using IXRAREL.Board.Shared.Contracts;
using Xunit;

namespace IXRAREL.Board.Tests;

/// <summary>
/// Every test class in the xUnit "server" collection shares this one fixture instance, and xUnit
/// does not run them in parallel with each other.
/// </summary>
[Collection("server")]
public sealed class WorkspaceTests(BoardServerFixture server)
{
    [Fact]
    public async Task Join_by_code_adds_the_member_with_the_codes_role()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        // The second argument is the expiry in days, as the named argument in the next test shows.
        // One use is taken below and the code still reads Active, so this code allows more than
        // one use.
        var created = await owner.CreateWorkspaceInviteCodeAsync(workspace.Id, new CreateWorkspaceInviteCodeRequest("Member", 7, 2));
        var (joiner, joinerAuth) = await server.SignUpAsync("Joiner");

        // The code is padded with spaces and lower-cased, so joining has to trim it and match it
        // without regard to case.
        var joined = await joiner.JoinWorkspaceByCodeAsync(" " + created.Code.ToLowerInvariant() + " ");

        Assert.Equal(("Member", workspace.Id), (joined.CurrentUserRole, joined.Id));
        var people = await owner.GetWorkspacePeopleAsync(workspace.Id);
        Assert.Contains(people.Members, m => m.UserId == joinerAuth.User.Id && m.Role == "Member");
        // Single also asserts that the owner sees exactly one code.
        var code = Assert.Single(people.InviteCodes!);
        Assert.Equal((1, "Active"), (code.UseCount, code.Status));
        // The listing shows only a preview, and the full code must not appear inside it.
        Assert.DoesNotContain(created.Code, code.CodePreview);
        // A plain Member gets null for InviteCodes rather than an empty list.
        Assert.Null((await joiner.GetWorkspacePeopleAsync(workspace.Id)).InviteCodes);
    }

    [Fact]
    public async Task Unknown_revoked_expired_and_used_up_codes_are_refused()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (joiner, _) = await server.SignUpAsync("Joiner");
        // Runs a join that must fail and returns the message of the thrown exception, so each
        // refusal can be checked by its text.
        async Task<string> RefusedAsync(string code) => (await Assert.ThrowsAsync<InvalidOperationException>(() => joiner.JoinWorkspaceByCodeAsync(code))).Message;

        Assert.Equal("Invite code not found.", await RefusedAsync("NOPE-NOPE"));

        var revoked = await owner.CreateWorkspaceInviteCodeAsync(workspace.Id, new CreateWorkspaceInviteCodeRequest("Member"));
        await owner.RevokeWorkspaceInviteCodeAsync(workspace.Id, revoked.Invite.Id);
        Assert.Equal("This invite code has been revoked.", await RefusedAsync(revoked.Code));

        var expiring = await owner.CreateWorkspaceInviteCodeAsync(workspace.Id, new CreateWorkspaceInviteCodeRequest("Member", ExpiresInDays: 1));
        // A two-day offset moves the shared clock past the one-day expiry.
        server.Clock.Offset = TimeSpan.FromDays(2);
        try
        {
            Assert.Equal("This invite code has expired.", await RefusedAsync(expiring.Code));
        }
        finally
        {
            // The offset is reset in finally, because a failed assertion would otherwise leave the
            // shared clock shifted for the other tests in the collection.
            server.Clock.Offset = TimeSpan.Zero;
        }

        // The request gives only a role, and one join is enough to use this code up, so a code
        // made this way allows a single use.
        var single = await owner.CreateWorkspaceInviteCodeAsync(workspace.Id, new CreateWorkspaceInviteCodeRequest("Viewer"));
        var (first, _) = await server.SignUpAsync("First");
        await first.JoinWorkspaceByCodeAsync(single.Code);
        Assert.Equal("This invite code has already been used up.", await RefusedAsync(single.Code));
        // An invite code cannot hand out the Owner role.
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.CreateWorkspaceInviteCodeAsync(workspace.Id, new CreateWorkspaceInviteCodeRequest("Owner")));
    }

    [Fact]
    public async Task Capabilities_follow_the_role_and_the_routes_enforce_them()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (board, task) = await owner.ProjectWithTaskAsync(workspace.Id);
        var (viewer, _) = await server.AddMemberAsync(owner, workspace.Id, "Viewer");
        var (member, _) = await server.AddMemberAsync(owner, workspace.Id, "Member");

        // The DTO is compared by value: Owner has all four flags set, Member all but the last, and
        // Viewer none.
        Assert.Equal(new CollaborationCapabilitiesDto("Owner", true, true, true, true), await owner.GetCollaborationCapabilitiesAsync(workspace.Id));
        Assert.Equal(new CollaborationCapabilitiesDto("Member", true, true, true, false), await member.GetCollaborationCapabilitiesAsync(workspace.Id));
        Assert.Equal(new CollaborationCapabilitiesDto("Viewer", false, false, false, false), await viewer.GetCollaborationCapabilitiesAsync(workspace.Id));

        var comment = await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.AddTaskCommentAsync(task.Id, "hi"));
        Assert.Equal("Your role (Viewer) does not allow this.", comment.Message);
        await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.CreateTaskAsync(board.Columns[0].Id, new CreateTaskRequest("x", "", "Normal", null)));
        // A Viewer may still read comments; the list is empty because no comment exists yet.
        Assert.Empty(await viewer.GetTaskCommentsAsync(task.Id, 10));
        await member.AddTaskCommentAsync(task.Id, "fine");
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.CreateWorkspaceInviteCodeAsync(workspace.Id, new CreateWorkspaceInviteCodeRequest("Member")));

        var (stranger, _) = await server.SignUpAsync("Stranger");
        // Someone with no membership is refused even a read of the board.
        var outside = await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.GetBoardAsync(board.Project.Id));
        Assert.Equal("You are not a member of this workspace.", outside.Message);
    }

    [Fact]
    public async Task Create_update_and_image_of_a_workspace()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var created = await api.CreateWorkspaceAsync(new CreateWorkspaceRequest("Team", true, ""));
        Assert.Equal(("Owner", "#A735FF"), (created.CurrentUserRole, created.AccentHex));

        var updated = await api.UpdateWorkspaceAsync(created.Id, new UpdateWorkspaceRequest("Team B", false, "#112233"));
        Assert.Equal(("Team B", false), (updated.Name, updated.IsShared));
        // The three bytes 0x01 0x02 0x03 make 24 bits, which encode as the four base64 characters
        // AQID. The .jpg name leads to the image/jpeg type in the data URL.
        var withImage = await api.UploadWorkspaceImageAsync(created.Id, BoardSteps.TempFile("logo.jpg", [1, 2, 3]));
        Assert.Equal("data:image/jpeg;base64,AQID", withImage.ImageData);
        Assert.Null((await api.RemoveWorkspaceImageAsync(created.Id)).ImageData);
        // The count of 2 means the new account already had one workspace besides "Team".
        Assert.Equal(2, (await api.GetWorkspacesAsync()).Count);
    }

    [Fact]
    public async Task An_email_invite_waits_until_that_account_registers_and_a_revoked_one_never_joins()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        // A Guid in "N" format gives an address no earlier test or run has used on the shared
        // server.
        var email = $"new-{Guid.NewGuid():N}@example.test";
        var revokedEmail = $"late-{Guid.NewGuid():N}@example.test";
        await owner.InviteWorkspaceMemberAsync(workspace.Id, new InviteWorkspaceMemberRequest(email, "Admin"));
        await owner.InviteWorkspaceMemberAsync(workspace.Id, new InviteWorkspaceMemberRequest(revokedEmail, "Member"));
        var pending = (await owner.GetWorkspacePeopleAsync(workspace.Id)).Invites;
        Assert.All(pending, i => Assert.Equal("Pending", i.Status));
        await owner.RevokeWorkspaceInviteAsync(workspace.Id, pending.Single(i => i.Email == revokedEmail).Id);

        // The client has no sign-in, since registration needs none; using disposes it at the end
        // of the test.
        using var anonymous = new IXRAREL.Board.Desktop.Services.BoardApiClient(server.BaseUrl);
        var invited = await anonymous.RegisterAsync(new RegisterRequest(email, "pw", "Newcomer"));
        var late = await anonymous.RegisterAsync(new RegisterRequest(revokedEmail, "pw", "Late"));

        // Registering with the invited address adds the account as a member with the invite's
        // role. The revoked invite's address registers without joining.
        var people = await owner.GetWorkspacePeopleAsync(workspace.Id);
        Assert.Contains(people.Members, m => m.UserId == invited.User.Id && m.Role == "Admin");
        Assert.DoesNotContain(people.Members, m => m.UserId == late.User.Id);
        Assert.Equal("Accepted", people.Invites.Single(i => i.Email == email).Status);
    }

    [Fact]
    public async Task Roles_change_and_members_leave_but_the_owner_stays()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (admin, adminAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        // The role is sent as lower-case "admin", so the server accepts role names regardless of
        // case.
        await owner.UpdateWorkspaceMemberRoleAsync(workspace.Id, adminAuth.User.Id, new UpdateWorkspaceMemberRoleRequest("admin"));
        // The newly made Admin adds this member, so Admins may add people.
        var (member, memberAuth) = await server.AddMemberAsync(admin, workspace.Id, "Member");

        // An Admin cannot demote the owner; the message points to transferring ownership instead.
        var demote = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            admin.UpdateWorkspaceMemberRoleAsync(workspace.Id, ownerAuth.User.Id, new UpdateWorkspaceMemberRoleRequest("Viewer")));
        var remove = await Assert.ThrowsAsync<InvalidOperationException>(() => admin.RemoveWorkspaceMemberAsync(workspace.Id, ownerAuth.User.Id));
        await admin.RemoveWorkspaceMemberAsync(workspace.Id, memberAuth.User.Id);

        Assert.Contains("transfer ownership", demote.Message);
        Assert.Equal("The workspace owner cannot be removed.", remove.Message);
        // Once removed, the member no longer sees the workspace and cannot list its projects.
        Assert.DoesNotContain(await member.GetWorkspacesAsync(), w => w.Id == workspace.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => member.GetProjectsAsync(workspace.Id));
    }

    [Fact]
    public async Task Role_labels_rename_what_members_show()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        // A new workspace starts with labels equal to the role names.
        Assert.Equal(new WorkspaceRoleLabelsDto("Owner", "Admin", "Member", "Viewer"), await owner.GetWorkspaceRoleLabelsAsync(workspace.Id));

        await owner.UpdateWorkspaceRoleLabelsAsync(workspace.Id, new UpdateWorkspaceRoleLabelsRequest("Captain", "Mate", "Crew", "Guest"));

        var me = (await owner.GetWorkspacePeopleAsync(workspace.Id)).Members.Single(m => m.UserId == ownerAuth.User.Id);
        // Role keeps the fixed role name, and only RoleDisplayName takes the custom label.
        Assert.Equal(("Owner", "Captain"), (me.Role, me.RoleDisplayName));
        // An empty label is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            owner.UpdateWorkspaceRoleLabelsAsync(workspace.Id, new UpdateWorkspaceRoleLabelsRequest("A", "", "C", "D")));
    }

    [Fact]
    public async Task Only_the_owner_transfers_ownership_and_becomes_admin()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (admin, adminAuth) = await server.AddMemberAsync(owner, workspace.Id, "Admin");

        // An Admin cannot transfer ownership, not even to themselves.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.TransferWorkspaceOwnershipAsync(workspace.Id, adminAuth.User.Id));
        // A random Guid belongs to no member, so the transfer is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.TransferWorkspaceOwnershipAsync(workspace.Id, Guid.NewGuid()));
        await owner.TransferWorkspaceOwnershipAsync(workspace.Id, adminAuth.User.Id);

        // The former Admin, now the owner, reads the roles, which shows the new owner can see the
        // member list.
        var roles = (await admin.GetWorkspacePeopleAsync(workspace.Id)).Members.ToDictionary(m => m.UserId, m => m.Role);
        Assert.Equal("Owner", roles[adminAuth.User.Id]);
        Assert.Equal("Admin", roles[ownerAuth.User.Id]);
    }

    [Fact]
    public async Task Export_writes_the_workspaces_projects_tasks_notes_and_chat()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        // The helper names its project "Launch", which the export check relies on.
        var (board, _) = await owner.ProjectWithTaskAsync(workspace.Id, "Ship it");
        await owner.CreateProjectNoteAsync(board.Project.Id, "Plan", "Step one");
        await owner.SendWorkspaceChatAsync(workspace.Id, "hello team");
        // The temp file starts empty, and the export overwrites it.
        var path = BoardSteps.TempFile("export.json", []);

        await owner.ExportWorkspaceAsync(workspace.Id, path);

        // The export nests projects[].project, columns[].tasks[] and notes[] under each project
        // and keeps chat[] at the root, all with camelCase property names.
        using var export = JsonDocument.Parse(File.ReadAllText(path));
        var project = export.RootElement.GetProperty("projects")[0];
        Assert.Equal("Launch", project.GetProperty("project").GetProperty("name").GetString());
        Assert.Equal("Ship it", project.GetProperty("columns")[0].GetProperty("tasks")[0].GetProperty("title").GetString());
        Assert.Equal("Step one", project.GetProperty("notes")[0].GetProperty("content").GetString());
        Assert.Equal("hello team", export.RootElement.GetProperty("chat")[0].GetProperty("body").GetString());
    }
}
