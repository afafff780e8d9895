// A stand-in for the Board server's collaboration hub. Each connection follows its user's own
// group; the Join methods add it to a workspace, project, task or presence group for members only.
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace IXRAREL.Board.Stubs.BoardServer;

[Authorize]
public sealed class CollaborationHub(BoardStore store) : Hub
{
    private Guid UserId => Context.User!.UserId();

    public override async Task OnConnectedAsync()
    {
        store.Connect(Context.ConnectionId, UserId);
        await Groups.AddToGroupAsync(Context.ConnectionId, BoardStore.UserGroup(UserId));
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var workspaceId in store.Disconnect(Context.ConnectionId))
            await Clients.Group(BoardStore.PresenceGroup(workspaceId)).SendAsync("PresenceChanged", store.Presence(workspaceId));
        await base.OnDisconnectedAsync(exception);
    }

    private static async Task RefusalsToCallerAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (BoardException ex)
        {
            // HubException is the one error whose message reaches the caller.
            throw new HubException(ex.Message);
        }
    }

    private Task JoinAsync(string kind, Guid id)
        => RefusalsToCallerAsync(() => Groups.AddToGroupAsync(Context.ConnectionId, store.GroupFor(UserId, kind, id)));

    public Task JoinWorkspace(Guid workspaceId) => JoinAsync("workspace", workspaceId);

    public Task JoinProject(Guid projectId) => JoinAsync("project", projectId);

    public Task JoinTask(Guid taskId) => JoinAsync("task", taskId);

    public async Task JoinPresence(Guid workspaceId)
    {
        await JoinAsync("presence", workspaceId);
        await Clients.Group(BoardStore.PresenceGroup(workspaceId)).SendAsync("PresenceChanged", store.Presence(workspaceId));
    }

    private Task TypingAsync(string scope, Guid id, bool isTyping, string group)
        => RefusalsToCallerAsync(() => Clients.OthersInGroup(group).SendAsync("TypingChanged", store.Typing(UserId, scope, id, isTyping)));

    public Task SetWorkspaceTyping(Guid workspaceId, bool isTyping)
        => TypingAsync("Workspace", workspaceId, isTyping, BoardStore.WorkspaceGroup(workspaceId));

    public Task SetProjectTyping(Guid projectId, bool isTyping)
        => TypingAsync("Project", projectId, isTyping, BoardStore.ProjectGroup(projectId));

    /// <summary>Reaches every connection of the other user.</summary>
    public Task SetDirectTyping(Guid otherUserId, bool isTyping)
        => TypingAsync("Direct", otherUserId, isTyping, BoardStore.UserGroup(otherUserId));
}
