/*
 * Immutable notification record whose workspace, project and task links are nullable and whose
 * actor fields default to null.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record NotificationDto(
    Guid Id,
    string Type,
    string Title,
    string Body,
    Guid? WorkspaceId,
    Guid? ProjectId,
    Guid? TaskId,
    bool IsRead,
    DateTimeOffset CreatedAtUtc,
    Guid? ActorUserId = null,
    string? ActorDisplayName = null,
    string? ActorAvatarData = null);
