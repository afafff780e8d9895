/*
 * Describes one chat message in a workspace, optionally scoped to a project; AvatarData and
 * StatusMessage default to null when omitted.
 */
namespace IXRAREL.Board.Shared.Contracts;

public sealed record ChatMessageDto(
    Guid Id,
    Guid WorkspaceId,
    Guid? ProjectId,
    Guid UserId,
    string DisplayName,
    string Body,
    DateTimeOffset CreatedAtUtc,
    string? AvatarData = null,
    string? StatusMessage = null);
