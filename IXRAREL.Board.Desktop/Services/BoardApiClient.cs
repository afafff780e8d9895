/*
 * Maps the board server's REST endpoints onto async methods. The endpoints cover workspaces,
 * projects, columns, tasks, chat, notifications, direct messages, favorites, archive, attachments,
 * notes, profiles, Discord sign-in and GIF search. Most methods follow one path: build a relative
 * URL from ids, send it through the single shared HttpClient, pass the response to
 * EnsureSuccessAsync, then deserialize the JSON body into a contract DTO. A JSON null body gives
 * an empty result for list and lookup reads, but throws InvalidOperationException for create and
 * update calls that must return an entity. GetMeAsync and LogoutAsync skip the status check. The
 * bearer token is read once at construction, so signing in as another user needs a new instance.
 */
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Desktop.Services;

/// <summary>
/// One instance owns one HttpClient for its whole life and is not reusable after Dispose. Methods
/// may be awaited one after another on the same instance. Any non-success status ends up as an
/// InvalidOperationException, so callers need only one catch type for server-reported failures.
/// Transport failures and timeouts still surface as the usual HttpClient exceptions.
/// </summary>
public sealed class BoardApiClient : IDisposable
{
    /// <summary>
    /// Shared by every request method. It is configured only in the constructor: base address with
    /// a trailing slash, a 20-second timeout and an optional Authorization header. It is released
    /// only in Dispose.
    /// </summary>
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Take is clamped into 1..200 before it goes into the query string. A caller passing 0 asks
    /// for 1 message, and passing 500 asks for 200. A JSON null body becomes an empty list, while a
    /// non-success status throws from EnsureSuccessAsync.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessageDto>> GetWorkspaceChatAsync(
        Guid workspaceId,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        // The response is disposed when the method returns, after its body has been read into the
        // result list.
        using var response = await _httpClient.GetAsync(
            $"api/workspaces/{workspaceId}/chat?take={Math.Clamp(take, 1, 200)}",
            cancellationToken);
        // The status check must come before deserialization. Otherwise an error body such as
        // {"error":"..."} would be parsed as a message list and fail with a less useful JSON
        // exception.
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ChatMessageDto>>(cancellationToken: cancellationToken)
               ?? new List<ChatMessageDto>();
    }

    /// <summary>
    /// Wraps the raw body text in SendChatMessageRequest and posts it to the workspace chat. The
    /// method returns the message as the server stored it, so callers can append the returned DTO
    /// instead of their local text.
    /// </summary>
    public async Task<ChatMessageDto> SendWorkspaceChatAsync(
        Guid workspaceId,
        string body,
        CancellationToken cancellationToken = default)
    {
        // PostAsJsonAsync serializes the request record with System.Text.Json defaults and sends
        // it as application/json.
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/workspaces/{workspaceId}/chat",
            new SendChatMessageRequest(body),
            cancellationToken);
        await EnsureSuccessAsync(response);
        // A created message is required here, so a JSON null body throws instead of returning an
        // empty placeholder.
        return await response.Content.ReadFromJsonAsync<ChatMessageDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no chat message.");
    }

    /// <summary>
    /// Same as GetWorkspaceChatAsync but scoped to a project. The take value gets the same 1..200
    /// clamp, so a default of 100 passes through unchanged.
    /// </summary>
    public async Task<IReadOnlyList<ChatMessageDto>> GetProjectChatAsync(
        Guid projectId,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            $"api/projects/{projectId}/chat?take={Math.Clamp(take, 1, 200)}",
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ChatMessageDto>>(cancellationToken: cancellationToken)
               ?? new List<ChatMessageDto>();
    }

    /// <summary>
    /// Project counterpart of SendWorkspaceChatAsync. It uses the same request record, and a
    /// missing body throws with a project-specific message.
    /// </summary>
    public async Task<ChatMessageDto> SendProjectChatAsync(
        Guid projectId,
        string body,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/projects/{projectId}/chat",
            new SendChatMessageRequest(body),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ChatMessageDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project chat message.");
    }

    /// <summary>
    /// Reads the comment thread of one task. Take is clamped into 1..200, for example 250 becomes
    /// 200. A null body yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TaskCommentDto>> GetTaskCommentsAsync(
        Guid taskId,
        int take = 100,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            $"api/tasks/{taskId}/comments?take={Math.Clamp(take, 1, 200)}",
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<TaskCommentDto>>(cancellationToken: cancellationToken)
               ?? new List<TaskCommentDto>();
    }

    /// <summary>
    /// Posts CreateTaskCommentRequest with the comment text and returns the stored comment. A null
    /// body is treated as a failure.
    /// </summary>
    public async Task<TaskCommentDto> AddTaskCommentAsync(
        Guid taskId,
        string body,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/tasks/{taskId}/comments",
            new CreateTaskCommentRequest(body),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskCommentDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no task comment.");
    }

    /// <summary>
    /// Notifications use a tighter clamp of 1..100 with a default of 50, so take 150 is sent as 100
    /// and take -3 as 1.
    /// </summary>
    public async Task<IReadOnlyList<NotificationDto>> GetNotificationsAsync(
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            $"api/notifications?take={Math.Clamp(take, 1, 100)}",
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<NotificationDto>>(cancellationToken: cancellationToken)
               ?? new List<NotificationDto>();
    }

    /// <summary>
    /// Sends a POST with no content. Only the status matters, so nothing is deserialized and a
    /// success body, if any, is ignored.
    /// </summary>
    public async Task MarkNotificationReadAsync(Guid notificationId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/notifications/{notificationId}/read", null, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Body-less POST like MarkNotificationReadAsync but with no id in the path, so it applies to
    /// all of the signed-in user's notifications.
    /// </summary>
    public async Task MarkAllNotificationsReadAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync("api/notifications/read-all", null, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Returns the capabilities DTO for one workspace. A null body throws, so callers never get a
    /// null capabilities object.
    /// </summary>
    public async Task<CollaborationCapabilitiesDto> GetCollaborationCapabilitiesAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync(
            $"api/workspaces/{workspaceId}/collaboration/capabilities",
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<CollaborationCapabilitiesDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no collaboration capabilities.");
    }

    /// <summary>
    /// Posts MoveProjectRequest carrying only the destination workspace id. The result is the same
    /// ProjectLifecycleChangedDto type that delete, archive and restore return, so callers can
    /// handle all four outcomes with one code path.
    /// </summary>
    public async Task<ProjectLifecycleChangedDto> MoveProjectAsync(
        Guid projectId,
        Guid destinationWorkspaceId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/projects/{projectId}/move",
            new MoveProjectRequest(destinationWorkspaceId),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectLifecycleChangedDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project move result.");
    }

    /// <summary>
    /// Uses HTTP DELETE but still expects a JSON body describing the change. A JSON null body
    /// throws.
    /// </summary>
    public async Task<ProjectLifecycleChangedDto> DeleteProjectAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/projects/{projectId}", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectLifecycleChangedDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project delete result.");
    }

    /// <summary>
    /// The base URL is required. The token is optional and, when omitted, comes from
    /// ClientSettings.Load().
    /// </summary>
    public BoardApiClient(string baseUrl, string? authToken = null)
    {
        // Fall back to whatever token was persisted from a previous login.
        authToken ??= ClientSettings.Load().AuthToken;

        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/", UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(20)
        };

        // A null, empty or whitespace token leaves the Authorization header unset, so every
        // request goes out anonymous.
        if (!string.IsNullOrWhiteSpace(authToken))
        {
            // The header is set once for the lifetime of the client. Nothing else in the class
            // changes it, so a token returned later by LoginAsync or RegisterAsync is not applied
            // to this instance.
            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", authToken);
        }
    }

    /// <summary>
    /// Exchanges credentials for a bearer token. Throws on a failed login,
    /// carrying the server's message.
    /// </summary>
    public async Task<AuthResponse> LoginAsync(LoginRequest request, CancellationToken cancellationToken = default)
    {
        // The returned AuthResponse is only handed back to the caller. This client keeps sending
        // whatever header it was constructed with.
        using var response = await _httpClient.PostAsJsonAsync("api/auth/login", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no login data.");
    }

    /// <summary>
    /// Same flow as LoginAsync on the register endpoint. Server validation messages come through
    /// EnsureSuccessAsync as the exception text, and a null body throws.
    /// </summary>
    public async Task<AuthResponse> RegisterAsync(RegisterRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/auth/register", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no registration data.");
    }

    /// <summary>The signed-in user, or null when the request is not successful.</summary>
    public async Task<UserDto?> GetMeAsync(CancellationToken cancellationToken = default)
    {
        // No EnsureSuccessAsync call here, so a 401 or any other error status yields null instead
        // of an exception. Network failures and timeouts still throw from GetAsync.
        using var response = await _httpClient.GetAsync("api/auth/me", cancellationToken);
        if (!response.IsSuccessStatusCode)
            return null;
        // Can also return null on success if the server sends a JSON null body.
        return await response.Content.ReadFromJsonAsync<UserDto>(cancellationToken: cancellationToken);
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The response is disposed at once and its status is never checked, so a failed logout on
        // the server is silent. Only transport exceptions reach the caller.
        using var _ = await _httpClient.PostAsync("api/auth/logout", null, cancellationToken);
    }

    /// <summary>
    /// Lists workspaces visible to the current token. A JSON null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<WorkspaceDto>> GetWorkspacesAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/workspaces", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<WorkspaceDto>>(cancellationToken: cancellationToken)
               ?? new List<WorkspaceDto>();
    }

    /// <summary>
    /// Creates a workspace from the caller's request and returns the server's copy. A null body
    /// throws.
    /// </summary>
    public async Task<WorkspaceDto> CreateWorkspaceAsync(CreateWorkspaceRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync("api/workspaces", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no workspace data.");
    }

    /// <summary>
    /// PUT with the full UpdateWorkspaceRequest. The returned DTO reflects the server's saved
    /// state.
    /// </summary>
    public async Task<WorkspaceDto> UpdateWorkspaceAsync(
        Guid workspaceId,
        UpdateWorkspaceRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/workspaces/{workspaceId}",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no workspace data.");
    }

    /// <summary>
    /// Sends a multipart upload built by CreateImageContent. A missing or unreadable file throws
    /// from File.OpenRead before any request is made.
    /// </summary>
    public async Task<WorkspaceDto> UploadWorkspaceImageAsync(
        Guid workspaceId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        // Disposing the multipart content also disposes its StreamContent part and that part's
        // file stream, which releases the file handle.
        using var content = CreateImageContent(filePath);
        using var response = await _httpClient.PostAsync($"api/workspaces/{workspaceId}/image", content, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no workspace image data.");
    }

    /// <summary>
    /// DELETE that returns the updated workspace, so the caller can refresh the image state from
    /// the response.
    /// </summary>
    public async Task<WorkspaceDto> RemoveWorkspaceImageAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/workspaces/{workspaceId}/image", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no workspace data.");
    }

    /// <summary>
    /// Returns members, pending invites and invite codes in one call.
    /// </summary>
    public async Task<WorkspacePeopleDto> GetWorkspacePeopleAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/workspaces/{workspaceId}/people", cancellationToken);
        await EnsureSuccessAsync(response);
        // A JSON null body becomes a DTO with three empty arrays, so bindings always get non-null
        // collections.
        return await response.Content.ReadFromJsonAsync<WorkspacePeopleDto>(cancellationToken: cancellationToken)
               ?? new WorkspacePeopleDto(
                   Array.Empty<WorkspaceMemberDto>(),
                   Array.Empty<WorkspaceInviteDto>(),
                   Array.Empty<WorkspaceInviteCodeDto>());
    }

    /// <summary>
    /// Posts the invite request. The result is only the status, and server rejections surface as
    /// the exception message.
    /// </summary>
    public async Task InviteWorkspaceMemberAsync(
        Guid workspaceId,
        InviteWorkspaceMemberRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"api/workspaces/{workspaceId}/invites", request, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Both ids go into the path. No body is sent or read.
    /// </summary>
    public async Task RevokeWorkspaceInviteAsync(
        Guid workspaceId,
        Guid inviteId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/workspaces/{workspaceId}/invites/{inviteId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// PUT of the new role for one member. Only the status is checked.
    /// </summary>
    public async Task UpdateWorkspaceMemberRoleAsync(
        Guid workspaceId,
        Guid userId,
        UpdateWorkspaceMemberRoleRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/workspaces/{workspaceId}/members/{userId}/role",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// DELETE of one member from the workspace. A failure surfaces the server's "error" text if one
    /// is present.
    /// </summary>
    public async Task RemoveWorkspaceMemberAsync(
        Guid workspaceId,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/workspaces/{workspaceId}/members/{userId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Posts the invite code settings. The method returns the created-code DTO, which is a
    /// different type from the WorkspaceInviteCodeDto entries listed by GetWorkspacePeopleAsync.
    /// </summary>
    public async Task<WorkspaceInviteCodeCreatedDto> CreateWorkspaceInviteCodeAsync(
        Guid workspaceId,
        CreateWorkspaceInviteCodeRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/workspaces/{workspaceId}/invite-codes",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceInviteCodeCreatedDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no workspace invite code.");
    }

    /// <summary>
    /// Revokes an invite code by id. No body is read.
    /// </summary>
    public async Task RevokeWorkspaceInviteCodeAsync(
        Guid workspaceId,
        Guid inviteCodeId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync(
            $"api/workspaces/{workspaceId}/invite-codes/{inviteCodeId}",
            cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Wraps the code in JoinWorkspaceByCodeRequest and posts it to a workspace-independent path.
    /// It returns the joined workspace, and a null body throws.
    /// </summary>
    public async Task<WorkspaceDto> JoinWorkspaceByCodeAsync(
        string code,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            "api/workspaces/join-by-code",
            new JoinWorkspaceByCodeRequest(code),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no workspace data.");
    }

    /// <summary>
    /// Projects of one workspace. A JSON null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<ProjectDto>> GetProjectsAsync(Guid workspaceId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/workspaces/{workspaceId}/projects", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ProjectDto>>(cancellationToken: cancellationToken)
               ?? new List<ProjectDto>();
    }

    /// <summary>
    /// Unlike the other entity reads, a JSON null body passes through as null, so callers must
    /// handle a null snapshot. Error statuses still throw.
    /// </summary>
    public async Task<BoardSnapshotDto?> GetBoardAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/projects/{projectId}/board", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<BoardSnapshotDto>(cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Creates a project under the workspace in the path and returns it. A null body throws.
    /// </summary>
    public async Task<ProjectDto> CreateProjectAsync(Guid workspaceId, CreateProjectRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"api/workspaces/{workspaceId}/projects", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project data.");
    }

    /// <summary>
    /// PUT of the project fields. Returns the saved project.
    /// </summary>
    public async Task<ProjectDto> UpdateProjectAsync(Guid projectId, UpdateProjectRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"api/projects/{projectId}", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project data.");
    }

    /// <summary>
    /// Same multipart image flow as UploadWorkspaceImageAsync, but returns the updated ProjectDto.
    /// </summary>
    public async Task<ProjectDto> UploadProjectImageAsync(
        Guid projectId,
        string filePath,
        CancellationToken cancellationToken = default)
    {
        using var content = CreateImageContent(filePath);
        using var response = await _httpClient.PostAsync($"api/projects/{projectId}/image", content, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project image data.");
    }

    /// <summary>
    /// Clears the project image and returns the updated project.
    /// </summary>
    public async Task<ProjectDto> RemoveProjectImageAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/projects/{projectId}/image", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no project data.");
    }

    /// <summary>
    /// The column is created under the project id in the path. Its position and other fields come
    /// from the request object.
    /// </summary>
    public async Task<BoardColumnDto> CreateColumnAsync(Guid projectId, CreateBoardColumnRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"api/projects/{projectId}/columns", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<BoardColumnDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no column data.");
    }

    /// <summary>
    /// Columns are addressed by their own id, without the project id.
    /// </summary>
    public async Task<BoardColumnDto> UpdateColumnAsync(Guid columnId, UpdateBoardColumnRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"api/columns/{columnId}", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<BoardColumnDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no column data.");
    }

    /// <summary>
    /// Deletes a column. No body is read.
    /// </summary>
    public async Task DeleteColumnAsync(Guid columnId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/columns/{columnId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Tasks are created under a column id, not a project id. The server returns the new card.
    /// </summary>
    public async Task<TaskCardDto> CreateTaskAsync(Guid columnId, CreateTaskRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"api/columns/{columnId}/tasks", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskCardDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no task data.");
    }

    /// <summary>
    /// PUT of the task fields. A null body throws with a task-specific message.
    /// </summary>
    public async Task<TaskCardDto> UpdateTaskAsync(Guid taskId, UpdateTaskRequest request, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync($"api/tasks/{taskId}", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskCardDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no updated task data.");
    }

    /// <summary>
    /// Releases the shared HttpClient. Any later call on this instance fails with
    /// ObjectDisposedException from the client.
    /// </summary>
    public void Dispose()
    {
        // The HttpClient was created by this class, so it is disposed here too.
        _httpClient.Dispose();
    }

    // Builds a multipart/form-data body holding the image under the "file" field,
    // with the content type set from the file extension.
    private static MultipartFormDataContent CreateImageContent(string filePath)
    {
        // File.OpenRead throws immediately for a missing path. The stream stays open until the
        // returned content is disposed by the caller.
        var file = new StreamContent(File.OpenRead(filePath));
        // The lower-casing makes the match case-insensitive. For example "Logo.JPG" gives ".jpg"
        // and maps to image/jpeg.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        // Only .jpg, .jpeg and .webp are matched explicitly. Any other extension, such as ".gif",
        // or no extension at all is labelled image/png whatever the bytes are.
        var mediaType = extension switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "image/png"
        };
        // The type is set on the file part itself, not on the multipart envelope, which keeps its
        // own multipart/form-data boundary header.
        file.Headers.ContentType = new MediaTypeHeaderValue(mediaType);

        // Ownership of the file part passes to the returned content. Each caller wraps it in a
        // using, so the file handle is closed after the request.
        return new MultipartFormDataContent
        {
            { file, "file", Path.GetFileName(filePath) }
        };
    }

    /// <summary>
    /// Shared by nearly every request method. It returns silently for 2xx and otherwise always
    /// throws.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        // Only 2xx statuses pass. Redirects that HttpClient did not follow also end up in the
        // throw path.
        if (response.IsSuccessStatusCode)
            return;

        // Surface the server's error message rather than a generic status line.
        var body = await response.Content.ReadAsStringAsync();
        // Stays null unless the body is a JSON object with an "error" property. Plain text, HTML
        // and an empty body all leave it null.
        string? message = null;
        try
        {
            // Parse throws JsonException for non-JSON. TryGetProperty and GetString throw
            // InvalidOperationException for a non-object root or a non-string "error". The bare
            // catch absorbs all of these.
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var error))
                message = error.GetString();
        }
        catch
        {
            // Not JSON — fall through to the generic message.
        }

        // For example, a 404 with {"error":"Project not found."} throws "Project not found.". A
        // 502 with an HTML body throws "Server returned 502 Bad Gateway.". An "error" value of
        // only spaces also falls back to the status line.
        throw new InvalidOperationException(
            string.IsNullOrWhiteSpace(message)
                ? $"Server returned {(int)response.StatusCode} {response.ReasonPhrase}."
                : message);
    }

    /// <summary>
    /// Starts a Discord sign-in with a body-less POST. The returned DTO carries the values the
    /// caller needs, including the state later passed to PollDiscordAuthAsync.
    /// </summary>
    public async Task<DiscordAuthStartDto> StartDiscordAuthAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync("api/auth/discord/start", content: null, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DiscordAuthStartDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no Discord sign-in response.");
    }

    /// <summary>
    /// Uri.EscapeDataString keeps the state inside one path segment, so "a/b+c" is sent as
    /// "a%2Fb%2Bc". A null state throws ArgumentNullException before any request.
    /// </summary>
    public async Task<DiscordAuthPollDto> PollDiscordAuthAsync(string state, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/auth/discord/poll/{Uri.EscapeDataString(state)}", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DiscordAuthPollDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no Discord sign-in status.");
    }

    /// <summary>
    /// A JSON null body is read as a disconnected result of false, null and null instead of an
    /// exception.
    /// </summary>
    public async Task<DiscordConnectionDto> GetDiscordConnectionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/account/discord", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DiscordConnectionDto>(cancellationToken: cancellationToken)
               ?? new DiscordConnectionDto(false, null, null);
    }

    /// <summary>
    /// Link flow for an already signed-in user. It uses the account endpoint and the same start DTO
    /// as sign-in.
    /// </summary>
    public async Task<DiscordAuthStartDto> StartDiscordLinkAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync("api/account/discord/start-link", content: null, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DiscordAuthStartDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no Discord link response.");
    }

    /// <summary>
    /// Confirms the link with the escaped state from StartDiscordLinkAsync and returns the new
    /// connection status.
    /// </summary>
    public async Task<DiscordConnectionDto> ConfirmDiscordLinkAsync(string state, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/account/discord/confirm-link/{Uri.EscapeDataString(state)}", content: null, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DiscordConnectionDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no Discord link result.");
    }

    /// <summary>
    /// Unlinks Discord and returns the resulting connection. A JSON null body falls back to the
    /// disconnected default, as in GetDiscordConnectionAsync.
    /// </summary>
    public async Task<DiscordConnectionDto> UnlinkDiscordAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync("api/account/discord", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DiscordConnectionDto>(cancellationToken: cancellationToken)
               ?? new DiscordConnectionDto(false, null, null);
    }

    // ── Direct messages ──────────────────────────────────────────────────────

    public async Task<IReadOnlyList<DirectMessageConversationDto>> GetDirectMessageConversationsAsync(CancellationToken cancellationToken = default)
    {
        // Lists direct-message conversations for the current user. A null body becomes an empty
        // list.
        using var response = await _httpClient.GetAsync("api/direct-messages/conversations", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<DirectMessageConversationDto>>(cancellationToken: cancellationToken)
               ?? new List<DirectMessageConversationDto>();
    }

    /// <summary>
    /// Conversations are keyed by the other user's id, not by a conversation id. No take parameter
    /// exists here, so the server decides how many messages are returned.
    /// </summary>
    public async Task<IReadOnlyList<DirectMessageDto>> GetDirectMessagesAsync(
        Guid otherUserId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/direct-messages/{otherUserId}", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<DirectMessageDto>>(cancellationToken: cancellationToken)
               ?? new List<DirectMessageDto>();
    }

    /// <summary>
    /// Wraps the text in SendDirectMessageRequest and returns the stored message. A null body
    /// throws.
    /// </summary>
    public async Task<DirectMessageDto> SendDirectMessageAsync(
        Guid otherUserId,
        string body,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/direct-messages/{otherUserId}",
            new SendDirectMessageRequest(body),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DirectMessageDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no direct message.");
    }

    /// <summary>
    /// Body-less POST that returns a read receipt DTO, unlike MarkNotificationReadAsync, which
    /// returns nothing.
    /// </summary>
    public async Task<DirectMessageReadDto> MarkDirectMessagesReadAsync(
        Guid otherUserId,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/direct-messages/{otherUserId}/read", null, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<DirectMessageReadDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no read receipt.");
    }

    // ── Favorites ─────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<ProjectFavoriteDto>> GetFavoriteProjectsAsync(CancellationToken cancellationToken = default)
    {
        // Favorite projects of the current user. A null body becomes an empty list.
        using var response = await _httpClient.GetAsync("api/favorites/projects", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ProjectFavoriteDto>>(cancellationToken: cancellationToken)
               ?? new List<ProjectFavoriteDto>();
    }

    /// <summary>
    /// Adding a favorite is a body-less POST on the project id, and removing it is a DELETE on the
    /// same path.
    /// </summary>
    public async Task AddFavoriteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/favorites/projects/{projectId}", null, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Only the status is checked, and server failures surface as the exception message.
    /// </summary>
    public async Task RemoveFavoriteProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/favorites/projects/{projectId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    // ── Archive ─────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<ArchiveItemDto>> GetArchiveAsync(CancellationToken cancellationToken = default)
    {
        // Archived items across the user's scope. A null body becomes an empty list.
        using var response = await _httpClient.GetAsync("api/archive", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ArchiveItemDto>>(cancellationToken: cancellationToken)
               ?? new List<ArchiveItemDto>();
    }

    /// <summary>
    /// Archiving returns a lifecycle DTO, while ArchiveTaskAsync returns nothing.
    /// </summary>
    public async Task<ProjectLifecycleChangedDto> ArchiveProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/projects/{projectId}/archive", null, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectLifecycleChangedDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no archive result.");
    }

    /// <summary>
    /// Undoes ArchiveProjectAsync through the restore path. A null body throws.
    /// </summary>
    public async Task<ProjectLifecycleChangedDto> RestoreProjectAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/projects/{projectId}/restore", null, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectLifecycleChangedDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no restore result.");
    }

    /// <summary>
    /// Archives a task. No body is read, so callers must refresh the board themselves to see the
    /// change.
    /// </summary>
    public async Task ArchiveTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/tasks/{taskId}/archive", null, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Restores a task. As with ArchiveTaskAsync, only the status is checked.
    /// </summary>
    public async Task RestoreTaskAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsync($"api/tasks/{taskId}/restore", null, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    // ── Ownership transfer and export ─────────────────────────────────────────

    public async Task TransferWorkspaceOwnershipAsync(
        Guid workspaceId,
        Guid newOwnerUserId,
        CancellationToken cancellationToken = default)
    {
        // Sends only the new owner's user id in the request record. The server's reply body is
        // ignored.
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/workspaces/{workspaceId}/transfer-ownership",
            new TransferWorkspaceOwnershipRequest(newOwnerUserId),
            cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Streams the export straight to a file, so the whole export is never held in memory.
    /// </summary>
    public async Task ExportWorkspaceAsync(
        Guid workspaceId,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        // ResponseHeadersRead makes GetAsync return once headers arrive, so the body is not
        // buffered before copying.
        using var response = await _httpClient.GetAsync(
            $"api/workspaces/{workspaceId}/export",
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // The status is checked before the destination file is created, so an error response never
        // creates or truncates the target file.
        await EnsureSuccessAsync(response);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        // File.Create overwrites an existing file at destinationPath.
        await using var output = File.Create(destinationPath);
        await stream.CopyToAsync(output, cancellationToken);
    }

    // Searches GIFs through the server's media endpoint.
    public async Task<GifSearchResponseDto> SearchGifsAsync(
        string query,
        CancellationToken cancellationToken = default)
    {
        // A null query becomes an empty string and surrounding spaces are trimmed before escaping.
        // For example " cat dance " becomes q=cat%20dance.
        var relative = "api/media/gifs/search?q=" + Uri.EscapeDataString(query?.Trim() ?? string.Empty);
        using var response = await _httpClient.GetAsync(relative, cancellationToken);
        await EnsureSuccessAsync(response);
        // A JSON null body becomes an empty result list with the flag set to false.
        return await response.Content.ReadFromJsonAsync<GifSearchResponseDto>(cancellationToken: cancellationToken)
               ?? new GifSearchResponseDto(Array.Empty<GifSearchResultDto>(), false);
    }

    /// <summary>
    /// Trending GIFs from the server's media endpoint.
    /// </summary>
    public async Task<GifSearchResponseDto> GetTrendingGifsAsync(CancellationToken cancellationToken = default)
    {
        // Same fallback as SearchGifsAsync when the body is JSON null.
        using var response = await _httpClient.GetAsync("api/media/gifs/trending", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<GifSearchResponseDto>(cancellationToken: cancellationToken)
               ?? new GifSearchResponseDto(Array.Empty<GifSearchResultDto>(), false);
    }

    /// <summary>
    /// Tasks relevant to the current user across projects. A null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<MyTaskDto>> GetMyTasksAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync("api/me/tasks", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<MyTaskDto>>(cancellationToken: cancellationToken)
               ?? new List<MyTaskDto>();
    }

    // ── Task detail: readiness, assignees, labels, checklist ────────────────────

    public async Task<WorkspaceRoleLabelsDto> GetWorkspaceRoleLabelsAsync(
        Guid workspaceId,
        CancellationToken cancellationToken = default)
    {
        // Reads the display names the workspace uses for its four roles.
        using var response = await _httpClient.GetAsync(
            $"api/workspaces/{workspaceId}/role-labels",
            cancellationToken);
        await EnsureSuccessAsync(response);
        // A JSON null body falls back to the plain names Owner, Admin, Member and Viewer.
        return await response.Content.ReadFromJsonAsync<WorkspaceRoleLabelsDto>(cancellationToken: cancellationToken)
               ?? new WorkspaceRoleLabelsDto("Owner", "Admin", "Member", "Viewer");
    }

    /// <summary>
    /// PUT of new role labels. The server's saved labels are returned, and a null body throws.
    /// </summary>
    public async Task<WorkspaceRoleLabelsDto> UpdateWorkspaceRoleLabelsAsync(
        Guid workspaceId,
        UpdateWorkspaceRoleLabelsRequest request,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/workspaces/{workspaceId}/role-labels",
            request,
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<WorkspaceRoleLabelsDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no role labels.");
    }

    /// <summary>
    /// Readiness has no sensible default, so a null body throws.
    /// </summary>
    public async Task<TaskReadinessDto> GetTaskReadinessAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/tasks/{taskId}/readiness", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskReadinessDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no task readiness data.");
    }

    /// <summary>
    /// The full list of user ids goes in one PUT, so callers pass the complete set they want on the
    /// task.
    /// </summary>
    public async Task UpdateTaskAssigneesAsync(
        Guid taskId,
        IReadOnlyList<Guid> userIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/tasks/{taskId}/assignees",
            new UpdateTaskAssigneesRequest(userIds),
            cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Same whole-list PUT pattern as assignees, but with label ids.
    /// </summary>
    public async Task UpdateTaskLabelsAsync(
        Guid taskId,
        IReadOnlyList<Guid> labelIds,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/tasks/{taskId}/labels",
            new UpdateTaskLabelsRequest(labelIds),
            cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// The accent color is optional and is sent as null when not given. Labels belong to a project,
    /// so the project id is in the path.
    /// </summary>
    public async Task<TaskLabelDto> CreateProjectLabelAsync(
        Guid projectId,
        string name,
        string? accentHex,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/projects/{projectId}/labels",
            new CreateTaskLabelRequest(name, accentHex),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskLabelDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no label.");
    }

    /// <summary>
    /// Deletes a project label. Both the project id and the label id appear in the path.
    /// </summary>
    public async Task DeleteProjectLabelAsync(Guid projectId, Guid labelId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/projects/{projectId}/labels/{labelId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    /// <summary>
    /// Wraps the text in CreateChecklistItemRequest and returns the created item with its
    /// server-assigned id.
    /// </summary>
    public async Task<TaskChecklistItemDto> AddChecklistItemAsync(
        Guid taskId,
        string text,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/tasks/{taskId}/checklist",
            new CreateChecklistItemRequest(text),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskChecklistItemDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no checklist item.");
    }

    /// <summary>
    /// Takes the whole item. Its id goes into the URL, and its text, completion flag and sort order
    /// go into the body, so callers edit a copy of the DTO and pass that.
    /// </summary>
    public async Task<TaskChecklistItemDto> UpdateChecklistItemAsync(
        TaskChecklistItemDto item,
        CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/checklist/{item.Id}",
            new UpdateChecklistItemRequest(item.Text, item.IsCompleted, item.SortOrder),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<TaskChecklistItemDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no checklist item.");
    }

    /// <summary>
    /// Checklist items are deleted by their own id, without the task id.
    /// </summary>
    public async Task DeleteChecklistItemAsync(Guid itemId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/checklist/{itemId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    // ── Task + project attachments ─────────────────────────────────────────────

    public async Task<BoardAttachmentDto> UploadTaskAttachmentAsync(
        Guid taskId,
        string filePath,
        CancellationToken cancellationToken = default)
        => await UploadAttachmentAsync($"api/tasks/{taskId}/attachments", filePath, cancellationToken);

    /// <summary>
    /// Lists project files as attachment DTOs. A null body becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<BoardAttachmentDto>> GetProjectFilesAsync(Guid projectId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.GetAsync($"api/projects/{projectId}/files", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<BoardAttachmentDto>>(cancellationToken: cancellationToken)
               ?? new List<BoardAttachmentDto>();
    }

    /// <summary>
    /// Shares UploadAttachmentAsync with task uploads. Only the target path differs.
    /// </summary>
    public async Task<BoardAttachmentDto> UploadProjectFileAsync(
        Guid projectId,
        string filePath,
        CancellationToken cancellationToken = default)
        => await UploadAttachmentAsync($"api/projects/{projectId}/files", filePath, cancellationToken);

    /// <summary>
    /// One delete path serves both task attachments and project files, since both are attachment
    /// ids.
    /// </summary>
    public async Task DeleteAttachmentAsync(Guid attachmentId, CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync($"api/attachments/{attachmentId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    // Streams the stored file to a temp dir and returns the local path.
    public async Task<string> DownloadAttachmentToTempAsync(
        BoardAttachmentDto attachment,
        CancellationToken cancellationToken = default)
    {
        // The body is streamed rather than buffered in memory, as in ExportWorkspaceAsync.
        using var response = await _httpClient.GetAsync(
            $"api/attachments/{attachment.Id}/download",
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // On an error status nothing is written to disk, because the directory and file come after
        // this check.
        await EnsureSuccessAsync(response);

        // Creating the directory is a no-op when it already exists, so repeated downloads reuse
        // the same folder under the system temp path.
        var directory = Path.Combine(Path.GetTempPath(), "IXRAREL", "Board", "Downloads");
        Directory.CreateDirectory(directory);

        // File names can collide (the same name uploaded twice), so the local
        // cache path is keyed off the attachment id rather than FileName alone.
        var safeName = string.Concat(attachment.FileName.Select(ch =>
            Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        // The id is formatted with "N", which gives 32 hex digits without hyphens. Characters that
        // Path.GetInvalidFileNameChars reports for the current platform become '_', so on Windows
        // "plan:v2.pdf" becomes "plan_v2.pdf".
        var path = Path.Combine(directory, $"{attachment.Id:N}_{safeName}");

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        // Downloading the same attachment again overwrites the earlier copy at the same path.
        await using var output = File.Create(path);
        await source.CopyToAsync(output, cancellationToken);
        // The file is left on disk for the caller to open. Nothing here deletes it.
        return path;
    }

    /// <summary>
    /// Every attachment is labelled application/octet-stream whatever its extension, unlike the
    /// typed image uploads in CreateImageContent. The multipart field name is "file" in both.
    /// </summary>
    private async Task<BoardAttachmentDto> UploadAttachmentAsync(
        string relativeUrl,
        string filePath,
        CancellationToken cancellationToken)
    {
        // The using declarations are disposed in reverse order after the request: response,
        // content, file part, then the stream, so the file handle is held until the upload
        // finishes.
        await using var stream = File.OpenRead(filePath);
        using var file = new StreamContent(stream);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

        using var content = new MultipartFormDataContent();
        // The file name sent to the server is only the last path segment, so no local directory
        // names are transmitted.
        content.Add(file, "file", Path.GetFileName(filePath));

        // Relative URL comes from the two public wrappers.
        using var response = await _httpClient.PostAsync(relativeUrl, content, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<BoardAttachmentDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no attachment.");
    }

    // ── Me ────────────────────────────────────────────────────────────────────

    public async Task<UserDto> GetMyProfileAsync(CancellationToken cancellationToken = default)
    {
        // Unlike GetMeAsync, this throws on error statuses instead of returning null.
        using var response = await _httpClient.GetAsync("api/profile/me", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<UserDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no profile data.");
    }

    public async Task<UserDto> UpdateMyProfileAsync(
        UpdateProfileRequest request,
        CancellationToken cancellationToken = default)
    {
        // PUT of the profile fields. Returns the updated user.
        using var response = await _httpClient.PutAsJsonAsync("api/profile/me", request, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<UserDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no updated profile.");
    }

    /// <summary>
    /// Uses the same image multipart builder as workspace and project images, so the content type
    /// follows the file extension.
    /// </summary>
    public async Task<UserDto> UploadMyAvatarAsync(string filePath, CancellationToken cancellationToken = default)
    {
        using var content = CreateImageContent(filePath);
        using var response = await _httpClient.PostAsync("api/profile/me/avatar", content, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<UserDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no avatar data.");
    }

    /// <summary>
    /// Clears the avatar and returns the updated user. A null body throws.
    /// </summary>
    public async Task<UserDto> RemoveMyAvatarAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _httpClient.DeleteAsync("api/profile/me/avatar", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<UserDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no profile data.");
    }

    // ── Other users ───────────────────────────────────────────────────────────

    public async Task<ProfilePublicDto> GetPublicProfileAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        // Public profile of another user by id. A null body throws.
        using var response = await _httpClient.GetAsync($"api/users/{userId}/profile", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProfilePublicDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no public profile.");
    }

    // ── Project notes ─────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<ProjectNoteDto>> GetProjectNotesAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // Notes of one project. A null body becomes an empty list.
        using var response = await _httpClient.GetAsync($"api/projects/{projectId}/notes", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ProjectNoteDto>>(cancellationToken: cancellationToken)
               ?? new List<ProjectNoteDto>();
    }

    public async Task<ProjectNoteDto> CreateProjectNoteAsync(
        Guid projectId,
        string title,
        string content,
        CancellationToken cancellationToken = default)
    {
        // Creates a note from title and content and returns the stored note.
        using var response = await _httpClient.PostAsJsonAsync(
            $"api/projects/{projectId}/notes",
            new CreateProjectNoteRequest(title, content),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectNoteDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no note.");
    }

    public async Task<ProjectNoteDto> UpdateProjectNoteAsync(
        Guid noteId,
        string title,
        string content,
        CancellationToken cancellationToken = default)
    {
        // Notes are updated by their own id with both title and content sent, not a partial patch.
        using var response = await _httpClient.PutAsJsonAsync(
            $"api/notes/{noteId}",
            new UpdateProjectNoteRequest(title, content),
            cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<ProjectNoteDto>(cancellationToken: cancellationToken)
               ?? throw new InvalidOperationException("Server returned no note.");
    }

    public async Task DeleteProjectNoteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        // Deletes a note by id. No body is read.
        using var response = await _httpClient.DeleteAsync($"api/notes/{noteId}", cancellationToken);
        await EnsureSuccessAsync(response);
    }

    public async Task<IReadOnlyList<ProjectActivityDto>> GetProjectActivityAsync(
        Guid projectId,
        CancellationToken cancellationToken = default)
    {
        // Activity feed of one project. A null body becomes an empty list.
        using var response = await _httpClient.GetAsync($"api/projects/{projectId}/activity", cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<List<ProjectActivityDto>>(cancellationToken: cancellationToken)
               ?? new List<ProjectActivityDto>();
    }
}
