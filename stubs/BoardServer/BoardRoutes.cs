// A stand-in for the Board server: every route that the desktop's BoardApiClient calls.
using System.Security.Claims;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Stubs.BoardServer;

public static class BoardRoutes
{
    private static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    private static async Task<(string Name, string Type, byte[] Bytes)> ReadAsync(IFormFile file)
    {
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        return (file.FileName, file.ContentType, buffer.ToArray());
    }

    /// <summary>Avatars and workspace and project images are kept as data: URIs.</summary>
    private static async Task<string> ImageDataUriAsync(IFormFile file)
    {
        var (_, type, bytes) = await ReadAsync(file);
        if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) throw new BoardException(400, "The file must be an image.");
        return $"data:{type};base64,{Convert.ToBase64String(bytes)}";
    }

    public static void Map(WebApplication app)
    {
        // The stand-in for Discord's consent page: the named Discord account approves the state.
        app.MapGet("/stub/discord/authorize", (string state, string? name, BoardStore s) =>
        {
            if (string.IsNullOrWhiteSpace(name))
                return Results.Content($"<form><input type=hidden name=state value=\"{System.Net.WebUtility.HtmlEncode(state)}\">Discord account name: <input name=name autofocus> <button>Authorize</button></form>", "text/html");
            s.ApproveDiscord(state, name);
            return Results.Text($"Discord account {name} approved. You can close this window.");
        });

        var auth = app.MapGroup("api/auth");
        auth.MapPost("register", (RegisterRequest body, BoardStore s) => s.Register(body));
        auth.MapPost("login", (LoginRequest body, BoardStore s) => s.Login(body));
        auth.MapPost("discord/start", (HttpRequest r, BoardStore s) => s.StartDiscord(BaseUrl(r), null));
        auth.MapGet("discord/poll/{state}", (string state, BoardStore s) => s.PollDiscord(state));

        var api = app.MapGroup("api").RequireAuthorization().DisableAntiforgery();
        api.MapGet("auth/me", (ClaimsPrincipal u, BoardStore s) => s.Me(u.UserId()));
        api.MapPost("auth/logout", (HttpRequest r, BoardStore s) => s.Logout(BoardTokenHandler.Token(r)!));

        api.MapGet("account/discord", (ClaimsPrincipal u, BoardStore s) => s.GetDiscord(u.UserId()));
        api.MapDelete("account/discord", (ClaimsPrincipal u, BoardStore s) => s.UnlinkDiscord(u.UserId()));
        api.MapPost("account/discord/start-link", (HttpRequest r, ClaimsPrincipal u, BoardStore s) => s.StartDiscord(BaseUrl(r), u.UserId()));
        api.MapPost("account/discord/confirm-link/{state}", (string state, ClaimsPrincipal u, BoardStore s) => s.ConfirmDiscordLink(u.UserId(), state));

        api.MapGet("profile/me", (ClaimsPrincipal u, BoardStore s) => s.Me(u.UserId()));
        api.MapPut("profile/me", (UpdateProfileRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateProfile(u.UserId(), body));
        api.MapPost("profile/me/avatar", async (IFormFile file, ClaimsPrincipal u, BoardStore s) => s.SetAvatar(u.UserId(), await ImageDataUriAsync(file)));
        api.MapDelete("profile/me/avatar", (ClaimsPrincipal u, BoardStore s) => s.SetAvatar(u.UserId(), null));
        api.MapGet("users/{id:guid}/profile", (Guid id, BoardStore s) => s.GetPublicProfile(id));

        // Workspaces
        api.MapGet("workspaces", (ClaimsPrincipal u, BoardStore s) => s.GetWorkspaces(u.UserId()));
        api.MapPost("workspaces", (CreateWorkspaceRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateWorkspace(u.UserId(), body));
        api.MapPost("workspaces/join-by-code", (JoinWorkspaceByCodeRequest body, ClaimsPrincipal u, BoardStore s) => s.JoinByCode(u.UserId(), body));
        var workspace = api.MapGroup("workspaces/{id:guid}");
        workspace.MapPut("", (Guid id, UpdateWorkspaceRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateWorkspace(u.UserId(), id, body));
        workspace.MapPost("image", async (Guid id, IFormFile file, ClaimsPrincipal u, BoardStore s) => s.SetWorkspaceImage(u.UserId(), id, await ImageDataUriAsync(file)));
        workspace.MapDelete("image", (Guid id, ClaimsPrincipal u, BoardStore s) => s.SetWorkspaceImage(u.UserId(), id, null));
        workspace.MapGet("people", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetPeople(u.UserId(), id));
        workspace.MapPost("invites", (Guid id, InviteWorkspaceMemberRequest body, ClaimsPrincipal u, BoardStore s) => s.InviteByEmail(u.UserId(), id, body));
        workspace.MapDelete("invites/{inviteId:guid}", (Guid id, Guid inviteId, ClaimsPrincipal u, BoardStore s) => s.RevokeInvite(u.UserId(), id, inviteId));
        workspace.MapPut("members/{userId:guid}/role", (Guid id, Guid userId, UpdateWorkspaceMemberRoleRequest body, ClaimsPrincipal u, BoardStore s) => s.ChangeMemberRole(u.UserId(), id, userId, body));
        workspace.MapDelete("members/{userId:guid}", (Guid id, Guid userId, ClaimsPrincipal u, BoardStore s) => s.RemoveMember(u.UserId(), id, userId));
        workspace.MapPost("invite-codes", (Guid id, CreateWorkspaceInviteCodeRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateInviteCode(u.UserId(), id, body));
        workspace.MapDelete("invite-codes/{codeId:guid}", (Guid id, Guid codeId, ClaimsPrincipal u, BoardStore s) => s.RevokeInviteCode(u.UserId(), id, codeId));
        workspace.MapGet("role-labels", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetRoleLabels(u.UserId(), id));
        workspace.MapPut("role-labels", (Guid id, UpdateWorkspaceRoleLabelsRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateRoleLabels(u.UserId(), id, body));
        workspace.MapPost("transfer-ownership", (Guid id, TransferWorkspaceOwnershipRequest body, ClaimsPrincipal u, BoardStore s) => s.TransferOwnership(u.UserId(), id, body));
        workspace.MapGet("export", (Guid id, ClaimsPrincipal u, BoardStore s) => Results.File(s.ExportWorkspace(u.UserId(), id), "application/json", $"workspace-{id:N}.json"));
        workspace.MapGet("collaboration/capabilities", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetCapabilities(u.UserId(), id));
        workspace.MapGet("chat", (Guid id, int? take, ClaimsPrincipal u, BoardStore s) => s.GetChat(u.UserId(), id, null, take ?? 100));
        workspace.MapPost("chat", (Guid id, SendChatMessageRequest body, ClaimsPrincipal u, BoardStore s) => s.SendChat(u.UserId(), id, null, body));
        workspace.MapGet("projects", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetProjects(u.UserId(), id));
        workspace.MapPost("projects", (Guid id, CreateProjectRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateProject(u.UserId(), id, body));

        // Projects
        var project = api.MapGroup("projects/{id:guid}");
        project.MapGet("board", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetBoard(u.UserId(), id));
        project.MapPut("", (Guid id, UpdateProjectRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateProject(u.UserId(), id, body));
        project.MapDelete("", (Guid id, ClaimsPrincipal u, BoardStore s) => s.DeleteProject(u.UserId(), id));
        project.MapPost("image", async (Guid id, IFormFile file, ClaimsPrincipal u, BoardStore s) => s.SetProjectImage(u.UserId(), id, await ImageDataUriAsync(file)));
        project.MapDelete("image", (Guid id, ClaimsPrincipal u, BoardStore s) => s.SetProjectImage(u.UserId(), id, null));
        project.MapPost("move", (Guid id, MoveProjectRequest body, ClaimsPrincipal u, BoardStore s) => s.MoveProject(u.UserId(), id, body));
        project.MapPost("archive", (Guid id, ClaimsPrincipal u, BoardStore s) => s.ArchiveProject(u.UserId(), id, true));
        project.MapPost("restore", (Guid id, ClaimsPrincipal u, BoardStore s) => s.ArchiveProject(u.UserId(), id, false));
        project.MapPost("columns", (Guid id, CreateBoardColumnRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateColumn(u.UserId(), id, body));
        project.MapPost("labels", (Guid id, CreateTaskLabelRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateLabel(u.UserId(), id, body));
        project.MapDelete("labels/{labelId:guid}", (Guid id, Guid labelId, ClaimsPrincipal u, BoardStore s) => s.DeleteLabel(u.UserId(), id, labelId));
        project.MapGet("files", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetProjectFiles(u.UserId(), id));
        project.MapPost("files", async (Guid id, IFormFile file, ClaimsPrincipal u, BoardStore s) =>
        {
            var (name, type, bytes) = await ReadAsync(file);
            return s.Upload(u.UserId(), id, null, name, type, bytes);
        });
        project.MapGet("notes", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetNotes(u.UserId(), id));
        project.MapPost("notes", (Guid id, CreateProjectNoteRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateNote(u.UserId(), id, body));
        project.MapGet("activity", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetActivity(u.UserId(), id));
        project.MapGet("chat", (Guid id, int? take, ClaimsPrincipal u, BoardStore s) => s.GetProjectChat(u.UserId(), id, take ?? 100));
        project.MapPost("chat", (Guid id, SendChatMessageRequest body, ClaimsPrincipal u, BoardStore s) => s.SendProjectChat(u.UserId(), id, body));

        api.MapPut("columns/{id:guid}", (Guid id, UpdateBoardColumnRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateColumn(u.UserId(), id, body));
        api.MapDelete("columns/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.DeleteColumn(u.UserId(), id));
        api.MapPost("columns/{id:guid}/tasks", (Guid id, CreateTaskRequest body, ClaimsPrincipal u, BoardStore s) => s.CreateTask(u.UserId(), id, body));

        // Tasks
        var task = api.MapGroup("tasks/{id:guid}");
        task.MapPut("", (Guid id, UpdateTaskRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateTask(u.UserId(), id, body));
        task.MapPost("archive", (Guid id, ClaimsPrincipal u, BoardStore s) => s.ArchiveTask(u.UserId(), id, true));
        task.MapPost("restore", (Guid id, ClaimsPrincipal u, BoardStore s) => s.ArchiveTask(u.UserId(), id, false));
        task.MapGet("comments", (Guid id, int? take, ClaimsPrincipal u, BoardStore s) => s.GetComments(u.UserId(), id, take ?? 100));
        task.MapPost("comments", (Guid id, CreateTaskCommentRequest body, ClaimsPrincipal u, BoardStore s) => s.AddComment(u.UserId(), id, body));
        task.MapGet("readiness", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetReadiness(u.UserId(), id));
        task.MapPut("assignees", (Guid id, UpdateTaskAssigneesRequest body, ClaimsPrincipal u, BoardStore s) => s.SetAssignees(u.UserId(), id, body));
        task.MapPut("labels", (Guid id, UpdateTaskLabelsRequest body, ClaimsPrincipal u, BoardStore s) => s.SetTaskLabels(u.UserId(), id, body));
        task.MapPost("checklist", (Guid id, CreateChecklistItemRequest body, ClaimsPrincipal u, BoardStore s) => s.AddChecklistItem(u.UserId(), id, body));
        task.MapPost("attachments", async (Guid id, IFormFile file, ClaimsPrincipal u, BoardStore s) =>
        {
            var (name, type, bytes) = await ReadAsync(file);
            return s.UploadTaskAttachment(u.UserId(), id, name, type, bytes);
        });
        api.MapPut("checklist/{id:guid}", (Guid id, UpdateChecklistItemRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateChecklistItem(u.UserId(), id, body));
        api.MapDelete("checklist/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.DeleteChecklistItem(u.UserId(), id));
        api.MapDelete("attachments/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.DeleteAttachment(u.UserId(), id));
        api.MapGet("attachments/{id:guid}/download", (Guid id, ClaimsPrincipal u, BoardStore s) =>
        {
            var a = s.GetAttachment(u.UserId(), id);
            return Results.File(a.Bytes, a.ContentType, a.FileName);
        });
        api.MapPut("notes/{id:guid}", (Guid id, UpdateProjectNoteRequest body, ClaimsPrincipal u, BoardStore s) => s.UpdateNote(u.UserId(), id, body));
        api.MapDelete("notes/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.DeleteNote(u.UserId(), id));
        api.MapGet("me/tasks", (ClaimsPrincipal u, BoardStore s) => s.GetMyTasks(u.UserId()));
        api.MapGet("archive", (ClaimsPrincipal u, BoardStore s) => s.GetArchive(u.UserId()));
        api.MapGet("favorites/projects", (ClaimsPrincipal u, BoardStore s) => s.GetFavorites(u.UserId()));
        api.MapPost("favorites/projects/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.SetFavorite(u.UserId(), id, true));
        api.MapDelete("favorites/projects/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.SetFavorite(u.UserId(), id, false));

        // Notifications, direct messages and GIFs
        api.MapGet("notifications", (int? take, ClaimsPrincipal u, BoardStore s) => s.GetNotifications(u.UserId(), take ?? 50));
        api.MapPost("notifications/read-all", (ClaimsPrincipal u, BoardStore s) => s.MarkNotificationsRead(u.UserId(), null));
        api.MapPost("notifications/{id:guid}/read", (Guid id, ClaimsPrincipal u, BoardStore s) => s.MarkNotificationsRead(u.UserId(), id));
        api.MapGet("direct-messages/conversations", (ClaimsPrincipal u, BoardStore s) => s.GetConversations(u.UserId()));
        api.MapGet("direct-messages/{id:guid}", (Guid id, ClaimsPrincipal u, BoardStore s) => s.GetDirectMessages(u.UserId(), id));
        api.MapPost("direct-messages/{id:guid}", (Guid id, SendDirectMessageRequest body, ClaimsPrincipal u, BoardStore s) => s.SendDirectMessage(u.UserId(), id, body));
        api.MapPost("direct-messages/{id:guid}/read", (Guid id, ClaimsPrincipal u, BoardStore s) => s.MarkDirectMessagesRead(u.UserId(), id));
        api.MapGet("media/gifs/search", (string? q, HttpRequest r, ClaimsPrincipal u, BoardStore s) => s.FindGifs(u.UserId(), BaseUrl(r), q));
        api.MapGet("media/gifs/trending", (HttpRequest r, ClaimsPrincipal u, BoardStore s) => s.FindGifs(u.UserId(), BaseUrl(r), null));
    }
}
