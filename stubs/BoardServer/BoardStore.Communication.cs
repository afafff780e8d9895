// A stand-in for the Board server: chat, notifications, direct messages, profiles and presence.
using IXRAREL.Board.Shared.Contracts;

namespace IXRAREL.Board.Stubs.BoardServer;

public sealed partial class BoardStore
{
    private ChatMessageDto ToDto(ChatMessage m)
    {
        var u = UserById(m.UserId);
        return new(m.Id, m.WorkspaceId, m.ProjectId, u.Id, u.DisplayName, m.Body, m.CreatedAtUtc, u.AvatarData, u.StatusMessage);
    }

    /// <summary>The newest <paramref name="take"/> messages, oldest first; a null project is the workspace's own chat.</summary>
    public List<ChatMessageDto> GetChat(Guid userId, Guid workspaceId, Guid? projectId, int take) => Locked(() =>
    {
        Member(userId, workspaceId);
        return _chat.Where(m => m.WorkspaceId == workspaceId && m.ProjectId == projectId).TakeLast(Math.Clamp(take, 1, 200)).Select(ToDto).ToList();
    });

    public List<ChatMessageDto> GetProjectChat(Guid userId, Guid projectId, int take)
        => GetChat(userId, Locked(() => ProjectFor(userId, projectId).WorkspaceId), projectId, take);

    public ChatMessageDto SendChat(Guid userId, Guid workspaceId, Guid? projectId, SendChatMessageRequest request) => Locked(() =>
    {
        Member(userId, workspaceId, c => c.CanSendChat);
        var message = new ChatMessage(Guid.NewGuid(), workspaceId, projectId, userId, Required(request.Body, "A message cannot be empty."), Now);
        _chat.Add(message);
        var dto = ToDto(message);
        Send(projectId is { } id ? ProjectGroup(id) : WorkspaceGroup(workspaceId), "ChatMessageCreated", dto);
        return dto;
    });

    public ChatMessageDto SendProjectChat(Guid userId, Guid projectId, SendChatMessageRequest request)
        => SendChat(userId, Locked(() => ProjectFor(userId, projectId).WorkspaceId), projectId, request);

    // ── Notifications ─────────────────────────────────────────────────────────

    public List<NotificationDto> GetNotifications(Guid userId, int take) => Locked(() =>
        _notifications.Where(n => n.UserId == userId).Reverse().Take(Math.Clamp(take, 1, 100)).Select(ToDto).ToList());

    /// <summary>A null id marks every notification of the caller as read.</summary>
    public void MarkNotificationsRead(Guid userId, Guid? notificationId) => Locked(() =>
    {
        var mine = _notifications.Where(n => n.UserId == userId && (notificationId is null || n.Id == notificationId)).ToList();
        if (notificationId is not null && mine.Count == 0) throw NotFound("Notification");
        foreach (var n in mine) n.IsRead = true;
    });

    // ── Direct messages ───────────────────────────────────────────────────────

    private DirectMessageDto ToDto(DirectMessage m)
        => new(m.Id, m.SenderUserId, m.RecipientUserId, UserById(m.SenderUserId).DisplayName, m.Body, m.CreatedAtUtc, m.ReadAtUtc);

    private IEnumerable<DirectMessage> Between(Guid userId, Guid otherUserId) => _directMessages.Where(m =>
        (m.SenderUserId == userId && m.RecipientUserId == otherUserId) || (m.SenderUserId == otherUserId && m.RecipientUserId == userId));

    public List<DirectMessageConversationDto> GetConversations(Guid userId) => Locked(() =>
        _directMessages.Where(m => m.SenderUserId == userId || m.RecipientUserId == userId)
            .Select(m => m.SenderUserId == userId ? m.RecipientUserId : m.SenderUserId)
            .Distinct()
            .Select(otherId =>
            {
                var other = UserById(otherId);
                var last = Between(userId, otherId).Last();
                return new DirectMessageConversationDto(other.Id, other.DisplayName, other.AvatarData, other.PresenceStatus, last.Body, last.CreatedAtUtc,
                    Between(userId, otherId).Count(m => m.SenderUserId == otherId && m.ReadAtUtc is null));
            })
            .OrderByDescending(c => c.LastMessageAtUtc).ToList());

    public List<DirectMessageDto> GetDirectMessages(Guid userId, Guid otherUserId) => Locked(() =>
    {
        UserById(otherUserId);
        return Between(userId, otherUserId).Select(ToDto).ToList();
    });

    public DirectMessageDto SendDirectMessage(Guid userId, Guid otherUserId, SendDirectMessageRequest request) => Locked(() =>
    {
        UserById(otherUserId);
        if (otherUserId == userId) throw Invalid("You cannot send a direct message to yourself.");
        var message = new DirectMessage { SenderUserId = userId, RecipientUserId = otherUserId, Body = Required(request.Body, "A message cannot be empty."), CreatedAtUtc = Now };
        _directMessages.Add(message);
        var dto = ToDto(message);
        Send(UserGroup(userId), "DirectMessageCreated", dto);
        Send(UserGroup(otherUserId), "DirectMessageCreated", dto);
        return dto;
    });

    public DirectMessageReadDto MarkDirectMessagesRead(Guid userId, Guid otherUserId) => Locked(() =>
    {
        UserById(otherUserId);
        foreach (var m in Between(userId, otherUserId).Where(m => m.RecipientUserId == userId && m.ReadAtUtc is null)) m.ReadAtUtc = Now;
        var receipt = new DirectMessageReadDto(userId, otherUserId, Now);
        Send(UserGroup(otherUserId), "DirectMessageRead", receipt);
        return receipt;
    });

    // ── Profiles ──────────────────────────────────────────────────────────────

    public ProfilePublicDto GetPublicProfile(Guid userId) => Locked(() => PublicProfile(UserById(userId)));

    private UserDto ChangeProfile(Guid userId, Action<User> change)
    {
        var user = UserById(userId);
        change(user);
        var profile = PublicProfile(user);
        foreach (var workspace in _workspaces.Where(w => w.Members.ContainsKey(userId)))
            Send(WorkspaceGroup(workspace.Id), "ProfileUpdated", profile);
        return ToDto(user);
    }

    public UserDto UpdateProfile(Guid userId, UpdateProfileRequest request) => Locked(() =>
    {
        var name = Required(request.DisplayName, "Display name is required.");
        return ChangeProfile(userId, u =>
        {
            u.DisplayName = name;
            u.StatusMessage = string.IsNullOrWhiteSpace(request.StatusMessage) ? null : request.StatusMessage.Trim();
            u.PresenceStatus = OrDefault(request.PresenceStatus, "Online");
        });
    });

    /// <summary>Null avatar data removes the avatar.</summary>
    public UserDto SetAvatar(Guid userId, string? avatarData) => Locked(() => ChangeProfile(userId, u => u.AvatarData = avatarData));

    // ── Hub connections and presence ──────────────────────────────────────────

    public void Connect(string connectionId, Guid userId) => Locked(() => { _connections[connectionId] = userId; });

    /// <summary>The workspaces whose presence changes when this connection goes.</summary>
    public List<Guid> Disconnect(string connectionId) => Locked(() =>
    {
        if (!_connections.Remove(connectionId, out var userId)) return [];
        return _workspaces.Where(w => w.Members.ContainsKey(userId)).Select(w => w.Id).ToList();
    });

    /// <summary>Throws unless the user may follow the group; returns the group's name.</summary>
    public string GroupFor(Guid userId, string kind, Guid id) => Locked(() => kind switch
    {
        "workspace" => WorkspaceGroup(Member(userId, id).Id),
        "presence" => PresenceGroup(Member(userId, id).Id),
        "project" => ProjectGroup(ProjectFor(userId, id).Id),
        _ => TaskGroup(TaskFor(userId, id).Id)
    });

    /// <summary>The workspace's members that have a live hub connection.</summary>
    public PresenceSnapshotDto Presence(Guid workspaceId) => Locked(() =>
    {
        var workspace = _workspaces.FirstOrDefault(w => w.Id == workspaceId);
        var online = _connections.Values.Distinct().Where(id => workspace?.Members.ContainsKey(id) == true).Select(UserById);
        return new PresenceSnapshotDto(workspaceId, online.Select(u => new PresenceUserDto(u.Id, u.DisplayName, u.AvatarData, u.StatusMessage, u.PresenceStatus)).ToList());
    });

    public TypingIndicatorDto Typing(Guid userId, string scope, Guid id, bool isTyping) => Locked(() =>
    {
        if (scope == "Direct") UserById(id);
        else GroupFor(userId, scope.ToLowerInvariant(), id);
        var name = UserById(userId).DisplayName;
        return scope switch
        {
            "Workspace" => new TypingIndicatorDto(scope, userId, name, isTyping, WorkspaceId: id),
            "Project" => new TypingIndicatorDto(scope, userId, name, isTyping, ProjectId: id),
            _ => new TypingIndicatorDto(scope, userId, name, isTyping, OtherUserId: id)
        };
    });
}
