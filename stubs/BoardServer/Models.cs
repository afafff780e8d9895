// A stand-in for the Board server: the in-memory records behind its routes.
namespace IXRAREL.Board.Stubs.BoardServer;

public sealed class BoardException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class User
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Email { get; set; }
    public required string PasswordHash { get; set; }
    public required string DisplayName { get; set; }
    public string? AvatarData { get; set; }
    public string? StatusMessage { get; set; }
    public string PresenceStatus { get; set; } = "Online";
    public string? DiscordUserId { get; set; }
    public string? DiscordDisplayName { get; set; }
}

public sealed record Session(string Token, Guid UserId, DateTimeOffset ExpiresAtUtc);

public sealed class DiscordFlow
{
    public required string State { get; init; }
    /// <summary>Null for a sign-in; the Board account asking to link otherwise.</summary>
    public Guid? LinkingUserId { get; init; }
    public string? DiscordUserId { get; set; }
    public string? DiscordDisplayName { get; set; }
}

public sealed class Workspace
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Name { get; set; }
    public bool IsShared { get; set; }
    public required string AccentHex { get; set; }
    public string? ImageData { get; set; }
    /// <summary>User id to role: Owner, Admin, Member or Viewer.</summary>
    public Dictionary<Guid, string> Members { get; } = new();
    public string[] RoleLabels { get; set; } = ["Owner", "Admin", "Member", "Viewer"];
}

public sealed class InviteCode
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid WorkspaceId { get; init; }
    public required string Code { get; init; }
    public required string Role { get; init; }
    public int UseCount { get; set; }
    public required int MaxUses { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset ExpiresAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; set; }
}

public sealed class EmailInvite
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid WorkspaceId { get; init; }
    public required string Email { get; init; }
    public required string Role { get; init; }
    public string Status { get; set; } = "Pending";
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? AcceptedAtUtc { get; set; }
}

public sealed class Project
{
    public Guid Id { get; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public required string Name { get; set; }
    public required string Description { get; set; }
    public required string AccentHex { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset? ArchivedAtUtc { get; set; }
    public string? ImageData { get; set; }
    public required string ProjectType { get; set; }
}

public sealed class Column
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid ProjectId { get; init; }
    public required string Name { get; set; }
    public int SortOrder { get; set; }
    public bool IsCompletionColumn { get; set; }
    public required string AccentHex { get; set; }
}

public sealed class TaskItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid ProjectId { get; init; }
    public Guid ColumnId { get; set; }
    public required string Title { get; set; }
    public string? Description { get; set; }
    public required string Priority { get; set; }
    public DateTimeOffset? DueAtUtc { get; set; }
    public int SortOrder { get; set; }
    public DateTimeOffset? ArchivedAtUtc { get; set; }
    public List<Guid> Assignees { get; set; } = [];
    public List<Guid> LabelIds { get; set; } = [];
}

public sealed class Label
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid ProjectId { get; init; }
    public required string Name { get; init; }
    public required string AccentHex { get; init; }
    public int SortOrder { get; init; }
}

public sealed class ChecklistItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid TaskId { get; init; }
    public required string Text { get; set; }
    public bool IsCompleted { get; set; }
    public int SortOrder { get; set; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed record Attachment(Guid Id, Guid ProjectId, Guid? TaskId, string FileName, string ContentType, byte[] Bytes, Guid UploadedBy, DateTimeOffset CreatedAtUtc);

public sealed record Comment(Guid Id, Guid TaskId, Guid UserId, string Body, DateTimeOffset CreatedAtUtc);

public sealed record ChatMessage(Guid Id, Guid WorkspaceId, Guid? ProjectId, Guid UserId, string Body, DateTimeOffset CreatedAtUtc);

public sealed class Notification
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid UserId { get; init; }
    public required string Type { get; init; }
    public required string Title { get; init; }
    public required string Body { get; init; }
    public Guid? WorkspaceId { get; init; }
    public Guid? ProjectId { get; init; }
    public Guid? TaskId { get; init; }
    public bool IsRead { get; set; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public Guid? ActorUserId { get; init; }
}

public sealed class DirectMessage
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid SenderUserId { get; init; }
    public required Guid RecipientUserId { get; init; }
    public required string Body { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset? ReadAtUtc { get; set; }
}

public sealed class Note
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid ProjectId { get; init; }
    public required string Title { get; set; }
    public required string Content { get; set; }
    public required Guid CreatedBy { get; init; }
    public required Guid UpdatedBy { get; set; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
    public required DateTimeOffset UpdatedAtUtc { get; set; }
}

public sealed record Activity(Guid Id, Guid ProjectId, Guid? TaskId, string Type, string Title, string Detail, Guid ActorUserId, DateTimeOffset CreatedAtUtc);

public sealed record Favorite(Guid UserId, Guid ProjectId, DateTimeOffset FavoritedAtUtc);
