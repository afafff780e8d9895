/*
 * Checks the realtime side. CollaborationRealtimeClient connections joined to workspace, project,
 * task or presence groups receive the events raised by REST calls made through BoardApiClient.
 * Each expected event is caught by a handler that completes a TaskCompletionSource, and
 * Wait.ForAsync awaits it with a ten-second limit, because delivery can trail the call that caused
 * it. Handlers are attached before the triggering call so that no event is missed. Refusals to
 * join a group arrive as HubException, and REST refusals as InvalidOperationException.
 */
using IXRAREL.Board.Shared.Contracts;
using Microsoft.AspNetCore.SignalR;
using Xunit;

namespace IXRAREL.Board.Tests;

/// <summary>
/// Shares the one started server with BoardTests; every test signs up its own accounts.
/// </summary>
[Collection("server")]
public sealed class RealtimeTests(BoardServerFixture server)
{
    [Fact]
    public async Task A_comment_reaches_the_task_panel_and_notifies_the_assignee()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (_, task) = await owner.ProjectWithTaskAsync(workspace.Id);
        var (member, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        await owner.UpdateTaskAssigneesAsync(task.Id, [ownerAuth.User.Id, memberAuth.User.Id]);
        // The owner's connection joins the workspace and the task, as an open task panel would;
        // the assignee's connection joins no group yet still receives its notification.
        await using var panel = await server.ConnectAsync(ownerAuth);
        await panel.JoinWorkspaceAsync(workspace.Id);
        await panel.JoinTaskAsync(task.Id);
        await using var assignee = await server.ConnectAsync(memberAuth);
        var comment = new TaskCompletionSource<TaskCommentDto>();
        var notification = new TaskCompletionSource<NotificationDto>();
        panel.TaskCommentCreated += c => comment.TrySetResult(c);
        // Only TaskComment notifications may complete this wait; any other notification type is
        // ignored.
        assignee.NotificationCreated += n => { if (n.Type == "TaskComment") notification.TrySetResult(n); };

        // The body is sent with surrounding spaces and stored trimmed.
        var sent = await owner.AddTaskCommentAsync(task.Id, "  Ready for review  ");

        Assert.Equal("Ready for review", sent.Body);
        // The pushed comment equals the DTO the call returned, so the event carries the stored
        // values.
        Assert.Equal(sent, await Wait.ForAsync(comment));
        Assert.Equal(("Owner", task.Id), ((await Wait.ForAsync(notification)).ActorDisplayName!, (await Wait.ForAsync(notification)).TaskId!.Value));
        Assert.Equal(sent.Id, Assert.Single(await member.GetTaskCommentsAsync(task.Id)).Id);
        // The author is not notified of their own comment; only the other assignee is.
        Assert.DoesNotContain(await owner.GetNotificationsAsync(), n => n.Type == "TaskComment");
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.AddTaskCommentAsync(task.Id, "   "));
    }

    [Fact]
    public async Task Comments_read_back_the_newest_take_oldest_first()
    {
        var (api, _) = await server.SignUpAsync("Ann");
        var (_, task) = await api.ProjectWithTaskAsync((await api.OwnWorkspaceAsync()).Id);
        for (var i = 1; i <= 4; i++) await api.AddTaskCommentAsync(task.Id, $"c{i}");

        // Four comments with a limit of 2 yield the latest two, c3 and c4, still in oldest-first
        // order.
        Assert.Equal(["c3", "c4"], (await api.GetTaskCommentsAsync(task.Id, 2)).Select(c => c.Body));
    }

    [Fact]
    public async Task Notifications_list_newest_first_and_are_marked_read()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (_, first) = await owner.ProjectWithTaskAsync(workspace.Id, "First");
        var (_, second) = await owner.ProjectWithTaskAsync(workspace.Id, "Second");
        var (member, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        // Assigning the member to First twice produces one notification for it, so the list holds
        // exactly two, with Second, the newest, first.
        await owner.UpdateTaskAssigneesAsync(first.Id, [memberAuth.User.Id]);
        await owner.UpdateTaskAssigneesAsync(first.Id, [memberAuth.User.Id]);
        await owner.UpdateTaskAssigneesAsync(second.Id, [memberAuth.User.Id]);

        var notifications = await member.GetNotificationsAsync();
        Assert.Equal([second.Id, first.Id], notifications.Select(n => n.TaskId!.Value));
        // Marking notifications[1], the one for First, as read leaves the newer one unread.
        await member.MarkNotificationReadAsync(notifications[1].Id);
        Assert.Equal([false, true], (await member.GetNotificationsAsync()).Select(n => n.IsRead));
        await member.MarkAllNotificationsReadAsync();
        Assert.All(await member.GetNotificationsAsync(), n => Assert.True(n.IsRead));
        // The owner cannot mark a notification that belongs to the member.
        await Assert.ThrowsAsync<InvalidOperationException>(() => owner.MarkNotificationReadAsync(notifications[0].Id));
    }

    [Fact]
    public async Task Workspace_and_project_chat_reach_the_joined_groups()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (board, _) = await owner.ProjectWithTaskAsync(workspace.Id);
        var (member, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        // A Viewer can read, but, as the last assertion shows, cannot post to workspace chat.
        var (viewer, _) = await server.AddMemberAsync(owner, workspace.Id, "Viewer");
        await using var listener = await server.ConnectAsync(memberAuth);
        await listener.JoinWorkspaceAsync(workspace.Id);
        await listener.JoinProjectAsync(board.Project.Id);
        var workspaceChat = new TaskCompletionSource<ChatMessageDto>();
        var projectChat = new TaskCompletionSource<ChatMessageDto>();
        // Workspace chat messages have no ProjectId and project chat messages carry one, which
        // routes each to its own completion source.
        listener.ChatMessageCreated += m => (m.ProjectId is null ? workspaceChat : projectChat).TrySetResult(m);

        var general = await owner.SendWorkspaceChatAsync(workspace.Id, "hello");
        var scoped = await owner.SendProjectChatAsync(board.Project.Id, "about launch");

        // Each pushed message equals what its send returned, and the history reads back exactly
        // one message per scope.
        Assert.Equal(general, await Wait.ForAsync(workspaceChat));
        Assert.Equal(scoped, await Wait.ForAsync(projectChat));
        Assert.Equal(ownerAuth.User.Id, general.UserId);
        Assert.Equal(["hello"], (await member.GetWorkspaceChatAsync(workspace.Id)).Select(m => m.Body));
        Assert.Equal(["about launch"], (await member.GetProjectChatAsync(board.Project.Id)).Select(m => m.Body));
        await Assert.ThrowsAsync<InvalidOperationException>(() => viewer.SendWorkspaceChatAsync(workspace.Id, "hi"));
    }

    [Fact]
    public async Task Presence_lists_connected_members_and_updates_when_one_leaves()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (_, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        await using var watcher = await server.ConnectAsync(ownerAuth);
        var both = new TaskCompletionSource<bool>();
        var alone = new TaskCompletionSource<bool>();
        // The handler first waits for two users online, then for a drop back to one; requiring
        // both first means an earlier one-user update cannot complete the second wait.
        watcher.PresenceChanged += s =>
        {
            if (s.Users.Count == 2) both.TrySetResult(true);
            if (s.Users.Count == 1 && both.Task.IsCompleted) alone.TrySetResult(true);
        };
        await watcher.JoinPresenceAsync(workspace.Id);

        // The member's connection is deliberately not in a using declaration, because disposing it
        // is the step under test.
        var member = await server.ConnectAsync(memberAuth);
        await member.JoinPresenceAsync(workspace.Id);
        await Wait.ForAsync(both);
        Assert.Contains((await owner.GetWorkspacePeopleAsync(workspace.Id)).Members, m => m.UserId == memberAuth.User.Id && m.PresenceStatus == "Online");
        // Closing the member's connection must trigger a new presence update that lists only the
        // owner.
        await member.DisposeAsync();
        await Wait.ForAsync(alone);
    }

    [Fact]
    public async Task Typing_reaches_the_others_in_its_scope()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (board, _) = await owner.ProjectWithTaskAsync(workspace.Id);
        var (_, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        await using var typist = await server.ConnectAsync(ownerAuth);
        await using var reader = await server.ConnectAsync(memberAuth);
        await typist.JoinWorkspaceAsync(workspace.Id);
        await reader.JoinWorkspaceAsync(workspace.Id);
        await reader.JoinProjectAsync(board.Project.Id);
        var seen = new List<TypingIndicatorDto>();
        var three = new TaskCompletionSource<bool>();
        // Events may be raised on different threads, so the list is locked; the third event
        // completes the wait.
        reader.TypingChanged += t => { lock (seen) { seen.Add(t); if (seen.Count == 3) three.TrySetResult(true); } };
        var echoed = false;
        // This flag is set if any typing event reaches the typist itself, which must not happen.
        typist.TypingChanged += _ => echoed = true;

        await typist.SetWorkspaceTypingAsync(workspace.Id, true);
        await typist.SetProjectTypingAsync(board.Project.Id, true);
        // Direct typing reaches the other user even with false, and the event still carries the
        // Direct scope and that user's id.
        await typist.SetDirectTypingAsync(memberAuth.User.Id, false);
        await Wait.ForAsync(three);

        // The three scopes arrive in send order, each with the id of its scope and with the typist
        // as UserId.
        Assert.Equal(["Workspace", "Project", "Direct"], seen.Select(t => t.Scope));
        Assert.Equal((workspace.Id, board.Project.Id, memberAuth.User.Id), (seen[0].WorkspaceId!.Value, seen[1].ProjectId!.Value, seen[2].OtherUserId!.Value));
        Assert.All(seen, t => Assert.Equal(ownerAuth.User.Id, t.UserId));
        Assert.False(echoed);
    }

    [Fact]
    public async Task Project_lifecycle_changes_reach_the_workspace_and_the_destination()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var team = await owner.CreateWorkspaceAsync(new CreateWorkspaceRequest("Team", true, ""));
        var (board, _) = await owner.ProjectWithTaskAsync(workspace.Id);
        await using var listener = await server.ConnectAsync(ownerAuth);
        // The listener joins only the destination workspace, so receiving the event shows that the
        // destination is notified.
        await listener.JoinWorkspaceAsync(team.Id);
        var change = new TaskCompletionSource<ProjectLifecycleChangedDto>();
        listener.ProjectLifecycleChanged += c => change.TrySetResult(c);

        var moved = await owner.MoveProjectAsync(board.Project.Id, team.Id);

        Assert.Equal(moved, await Wait.ForAsync(change));
    }

    [Fact]
    public async Task Direct_messages_reach_both_users_and_their_read_receipt_returns()
    {
        var (ann, annAuth) = await server.SignUpAsync("Ann");
        var (bob, bobAuth) = await server.SignUpAsync("Bob");
        await using var annLive = await server.ConnectAsync(annAuth);
        await using var bobLive = await server.ConnectAsync(bobAuth);
        var delivered = new TaskCompletionSource<DirectMessageDto>();
        var receipt = new TaskCompletionSource<DirectMessageReadDto>();
        // Bob receives the message without joining any group, so direct messages go to the user's
        // own connections.
        bobLive.DirectMessageCreated += m => delivered.TrySetResult(m);
        annLive.DirectMessageRead += r => receipt.TrySetResult(r);

        var sent = await ann.SendDirectMessageAsync(bobAuth.User.Id, "lunch?");
        await ann.SendDirectMessageAsync(bobAuth.User.Id, "at noon");

        Assert.Equal(sent, await Wait.ForAsync(delivered));
        var conversation = Assert.Single(await bob.GetDirectMessageConversationsAsync());
        // Bob's single conversation shows Ann's name, her latest message and both messages unread.
        Assert.Equal(("Ann", "at noon", 2), (conversation.DisplayName, conversation.LastMessage!, conversation.UnreadCount));
        // Marking read sends Ann a receipt naming Bob as the reader, zeroes the unread count and
        // stamps ReadAtUtc on the messages Ann sent.
        await bob.MarkDirectMessagesReadAsync(annAuth.User.Id);
        Assert.Equal((bobAuth.User.Id, annAuth.User.Id), ((await Wait.ForAsync(receipt)).ReaderUserId, (await Wait.ForAsync(receipt)).OtherUserId));
        Assert.Equal(0, (await bob.GetDirectMessageConversationsAsync()).Single().UnreadCount);
        Assert.All(await ann.GetDirectMessagesAsync(bobAuth.User.Id), m => Assert.NotNull(m.ReadAtUtc));
        // Sending a direct message to oneself is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ann.SendDirectMessageAsync(annAuth.User.Id, "me"));
    }

    [Fact]
    public async Task A_profile_change_reaches_the_users_workspaces()
    {
        var (owner, ownerAuth) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (member, memberAuth) = await server.AddMemberAsync(owner, workspace.Id, "Member");
        await using var listener = await server.ConnectAsync(ownerAuth);
        await listener.JoinWorkspaceAsync(workspace.Id);
        var profile = new TaskCompletionSource<ProfilePublicDto>();
        listener.ProfileUpdated += p => profile.TrySetResult(p);

        // The profile change reaches listeners in the member's workspaces; the owner's connection
        // has joined this workspace group.
        await member.UpdateMyProfileAsync(new UpdateProfileRequest("Renamed", "", "Online"));

        Assert.Equal((memberAuth.User.Id, "Renamed"), ((await Wait.ForAsync(profile)).UserId, (await Wait.ForAsync(profile)).DisplayName));
    }

    [Fact]
    public async Task Joining_a_group_needs_membership()
    {
        var (owner, _) = await server.SignUpAsync("Owner");
        var workspace = await owner.OwnWorkspaceAsync();
        var (_, strangerAuth) = await server.SignUpAsync("Stranger");
        await using var stranger = await server.ConnectAsync(strangerAuth);

        // A user who is not a member cannot join the workspace group, and the hub's error message
        // says so.
        var refused = await Assert.ThrowsAsync<HubException>(() => stranger.JoinWorkspaceAsync(workspace.Id));
        Assert.Contains("not a member", refused.Message);
    }
}
